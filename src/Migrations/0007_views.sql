-- Names read by the onboarding checklist and server-info (Program.2.cs), as views over the real
-- tables: only rows in service count.

-- A user belongs to every establishment where one of their roles applies (a role with no
-- establishment covers all of the tenant's).
create view utilisateurs as
select distinct u.id, e.id as etablissement_id, u.pin_hash
from users u
join user_roles ur on ur.user_id = u.id
join establishments e on e.tenant_id = ur.tenant_id
  and (ur.establishment_id is null or ur.establishment_id = e.id)
where u.status = 'active';

-- A product is sold at an establishment where it has a price.
create view produits as
select p.id, ep.establishment_id as etablissement_id
from products p
join establishment_prices ep on ep.product_id = p.id
where p.is_active;

create view zones_service as
select a.id, a.establishment_id as etablissement_id
from dining_areas a
where a.is_active;

-- Every table is a seat with its capacity as default covers; there are no bar places.
create view tables_service as
select t.id, t.area_id as zone_id, false as est_bar, t.capacity as couvert_defaut
from dining_tables t
where t.is_active;

create view etablissements as
select e.id, e.name as nom, coalesce(s.settings, '{}'::jsonb) as brand_settings
from establishments e
left join establishment_settings s on s.establishment_id = e.id
where e.status = 'active';

-- Données de démonstration, rejouées à chaque démarrage avec Database:SeedDemoData : le tenant de
-- démonstration, un établissement actif et un compte *.demo par rôle système. Les hash de mot de
-- passe et de PIN restent nuls : DemoSecrets les remplit depuis Auth:DemoPassword / Auth:DemoPin.

insert into establishments(id, tenant_id, name, status, timezone, currency_code)
values ('22222222-2222-4222-8222-222222222222', '11111111-1111-4111-8111-111111111111',
        'Restaurant de démonstration', 'active', 'Africa/Abidjan', 'XOF')
on conflict do nothing;

insert into users(id, tenant_id, username, display_name, status)
values ('33333333-3333-4333-8333-000000000001', '11111111-1111-4111-8111-111111111111', 'owner.demo', 'Propriétaire démo', 'active'),
       ('33333333-3333-4333-8333-000000000002', '11111111-1111-4111-8111-111111111111', 'manager.demo', 'Gérant démo', 'active'),
       ('33333333-3333-4333-8333-000000000003', '11111111-1111-4111-8111-111111111111', 'cashier.demo', 'Caissier démo', 'active'),
       ('33333333-3333-4333-8333-000000000004', '11111111-1111-4111-8111-111111111111', 'waiter.demo', 'Serveur démo', 'active'),
       ('33333333-3333-4333-8333-000000000005', '11111111-1111-4111-8111-111111111111', 'kitchen.demo', 'Cuisine démo', 'active')
on conflict do nothing;

-- Le propriétaire vaut pour tous les établissements du tenant, les autres pour le site de démonstration.
-- Un compte qui a déjà un rôle le garde (il a pu être modifié depuis).
insert into user_roles(user_id, role_id, tenant_id, establishment_id)
select u.id, r.id, u.tenant_id,
       case when r.code = 'owner' then null else '22222222-2222-4222-8222-222222222222'::uuid end
from users u join roles r on r.tenant_id is null and r.code = split_part(u.username, '.', 1)
where u.tenant_id = '11111111-1111-4111-8111-111111111111' and u.username like '%.demo'
  and not exists (select 1 from user_roles x where x.user_id = u.id);

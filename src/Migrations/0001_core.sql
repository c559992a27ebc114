-- Socle : établissements, comptes, rôles, sessions, double authentification, postes enrôlés,
-- journal d'audit, réglages par établissement, numérotation des documents, file de synchronisation.

create table establishments (
  id uuid primary key,
  tenant_id uuid not null,
  name text not null,
  status text not null default 'active',
  timezone text not null,
  currency_code text not null,
  created_at timestamptz not null default now()
);
create index ix_establishments_tenant on establishments(tenant_id);

create table users (
  id uuid primary key,
  tenant_id uuid not null,
  username text not null,
  display_name text not null,
  password_hash text,
  pin_hash text,
  status text not null default 'active' check (status in ('active', 'disabled', 'locked')),
  failed_attempts int not null default 0,
  locked_until timestamptz,
  last_login_at timestamptz,
  password_changed_at timestamptz,
  pin_changed_at timestamptz,
  mfa_secret text,
  mfa_pending_secret text,
  mfa_enabled_at timestamptz,
  mfa_last_step bigint,
  version bigint not null default 1,
  updated_at timestamptz not null default now()
);
create unique index ux_users_tenant_username on users(tenant_id, lower(username));

-- tenant_id null : rôle système partagé par tous les tenants.
create table roles (
  id uuid primary key,
  tenant_id uuid,
  code text not null,
  name text not null
);
create unique index ux_roles_tenant_code on roles(tenant_id, code) where tenant_id is not null;
create unique index ux_roles_system_code on roles(code) where tenant_id is null;

create table role_permissions (
  role_id uuid not null references roles(id) on delete cascade,
  permission_code text not null,
  primary key (role_id, permission_code)
);

-- establishment_id null : le rôle vaut pour tous les établissements du tenant.
create table user_roles (
  user_id uuid not null references users(id) on delete cascade,
  role_id uuid not null references roles(id),
  tenant_id uuid not null,
  establishment_id uuid references establishments(id)
);
create index ix_user_roles_user on user_roles(user_id);

create table devices (
  id uuid primary key,
  tenant_id uuid not null,
  establishment_id uuid not null references establishments(id),
  name text not null,
  device_type text not null,
  status text not null default 'active',
  secret_hash text not null,
  app_version text,
  enrolled_by uuid references users(id),
  created_at timestamptz not null default now(),
  last_seen_at timestamptz,
  last_ip text,
  revoked_at timestamptz,
  revoke_reason text
);
create index ix_devices_establishment on devices(establishment_id);

create table device_enrollment_codes (
  id uuid primary key,
  tenant_id uuid not null,
  establishment_id uuid not null references establishments(id),
  code_hash text not null unique,
  name text not null,
  device_type text not null,
  expires_at timestamptz not null,
  used_at timestamptz,
  created_by uuid not null references users(id)
);

create table auth_sessions (
  id uuid primary key,
  tenant_id uuid not null,
  user_id uuid not null references users(id),
  establishment_id uuid not null references establishments(id),
  auth_method text not null,
  created_at timestamptz not null default now(),
  expires_at timestamptz not null,
  ip_address text,
  user_agent text,
  device_id uuid references devices(id),
  mfa boolean not null default false,
  revoked_at timestamptz
);
create index ix_auth_sessions_user on auth_sessions(user_id);
create index ix_auth_sessions_device on auth_sessions(device_id);

create table mfa_challenges (
  id uuid primary key,
  tenant_id uuid not null,
  establishment_id uuid not null references establishments(id),
  user_id uuid not null references users(id),
  device_id uuid references devices(id),
  expires_at timestamptz not null,
  ip_address text,
  attempts int not null default 0,
  used_at timestamptz
);

create table audit_logs (
  id uuid primary key,
  tenant_id uuid,
  establishment_id uuid,
  user_id uuid,
  action text not null,
  entity_type text,
  entity_id uuid,
  details jsonb,
  correlation_id text,
  created_at timestamptz not null default now()
);
create index ix_audit_logs_establishment on audit_logs(establishment_id, created_at);

create table establishment_settings (
  establishment_id uuid primary key references establishments(id),
  settings jsonb not null default '{}',
  version bigint not null default 1,
  updated_at timestamptz not null default now()
);

create table document_sequences (
  establishment_id uuid not null references establishments(id),
  document_type text not null,
  prefix text not null,
  next_value bigint not null,
  primary key (establishment_id, document_type)
);

-- Événements à pousser vers le serveur central, dans l'ordre d'écriture.
create table sync_outbox (
  seq bigserial unique,
  event_id uuid primary key,
  tenant_id uuid not null,
  establishment_id uuid,
  event_type text not null,
  aggregate_type text not null,
  aggregate_id uuid not null,
  aggregate_version bigint not null default 1,
  payload jsonb not null,
  status text not null default 'pending' check (status in ('pending', 'sent', 'failed')),
  attempts int not null default 0,
  last_error text,
  created_at timestamptz not null default now(),
  sent_at timestamptz
);
create index ix_sync_outbox_pending on sync_outbox(status, seq);

-- Rôles système et leurs permissions (codes de Permissions.All). superadmin et owner sont protégés.
insert into roles(id, tenant_id, code, name) values
  (gen_random_uuid(), null, 'owner', 'Propriétaire'),
  (gen_random_uuid(), null, 'manager', 'Gérant'),
  (gen_random_uuid(), null, 'cashier', 'Caissier'),
  (gen_random_uuid(), null, 'waiter', 'Serveur'),
  (gen_random_uuid(), null, 'kitchen', 'Cuisine');
insert into role_permissions(role_id, permission_code)
select r.id, unnest(case r.code
  when 'owner' then array['tenant.manage', 'establishment.manage', 'user.manage', 'catalog.read', 'catalog.manage',
    'sale.create', 'sale.void', 'sale.discount', 'payment.record', 'payment.confirm', 'cash.open', 'cash.close',
    'cash.movement', 'order.manage', 'kitchen.update', 'stock.read', 'stock.manage', 'report.read', 'expense.manage',
    'audit.read', 'customer.read', 'customer.manage', 'customer.credit']
  when 'manager' then array['establishment.manage', 'user.manage', 'catalog.read', 'catalog.manage',
    'sale.create', 'sale.void', 'sale.discount', 'payment.record', 'payment.confirm', 'cash.open', 'cash.close',
    'cash.movement', 'order.manage', 'kitchen.update', 'stock.read', 'stock.manage', 'report.read', 'expense.manage',
    'audit.read', 'customer.read', 'customer.manage', 'customer.credit']
  when 'cashier' then array['catalog.read', 'sale.create', 'payment.record', 'cash.open', 'cash.close', 'cash.movement',
    'order.manage', 'stock.read', 'customer.read', 'customer.manage', 'customer.credit']
  when 'waiter' then array['catalog.read', 'order.manage', 'customer.read']
  when 'kitchen' then array['catalog.read', 'kitchen.update']
  end)
from roles r where r.tenant_id is null;

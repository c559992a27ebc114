-- Liaison au serveur central (une par locataire), commandes à distance reçues, dernière empreinte du catalogue envoyée.
create table central_link (
  tenant_id uuid primary key,
  central_url text not null,
  site_id uuid not null,
  token text not null,
  status text not null default 'active' check (status in ('active', 'disabled')),
  activated_at timestamptz not null default now(),
  last_push_at timestamptz,
  last_pull_at timestamptz,
  last_update_check_at timestamptz,
  last_error text,
  last_error_at timestamptz
);

create table remote_commands (
  id uuid primary key,
  tenant_id uuid not null,
  establishment_id uuid not null references establishments(id),
  kind text not null,
  status text not null check (status in ('applying', 'applied', 'failed')),
  requested_by text,
  result text,
  applied_at timestamptz,
  reported_at timestamptz
);
create index ix_remote_commands_unreported on remote_commands(tenant_id) where reported_at is null;

create table catalog_snapshots (
  establishment_id uuid primary key references establishments(id),
  fingerprint text not null
);

-- Présence du personnel, captures de pointage, licence et essai.

create table staff_attendance (
  id uuid primary key,
  tenant_id uuid not null,
  establishment_id uuid not null references establishments(id),
  user_id uuid not null references users(id),
  clock_in_at timestamptz not null,
  clock_out_at timestamptz,
  clock_in_by uuid not null references users(id),
  clock_out_by uuid references users(id),
  note text,
  corrected boolean not null default false
);
-- Une seule présence ouverte par personne, tous établissements confondus.
create unique index ux_staff_attendance_open on staff_attendance(user_id) where clock_out_at is null;
create index ix_staff_attendance_site on staff_attendance(establishment_id, clock_in_at);

create table attendance_capture_challenges (
  id uuid primary key,
  tenant_id uuid not null,
  establishment_id uuid not null references establishments(id),
  employee_id uuid not null references users(id),
  device_session_id uuid not null,
  expires_at timestamptz not null,
  used_at timestamptz
);
create index ix_capture_challenges_session on attendance_capture_challenges(device_session_id);

create table attendance_photos (
  id uuid primary key,
  tenant_id uuid not null,
  establishment_id uuid not null references establishments(id),
  attendance_id uuid not null references staff_attendance(id),
  employee_id uuid not null references users(id),
  action text not null check (action in ('in', 'out')),
  image bytea not null,
  captured_at timestamptz not null default now()
);
create index ix_attendance_photos_attendance on attendance_photos(attendance_id);

-- Essai : première et dernière heure où ce serveur a vu le tenant.
create table license_trials (
  tenant_id uuid primary key,
  started_at timestamptz not null,
  last_seen_at timestamptz not null
);

-- Licence signée reçue pour le tenant (document JSON et signature base64).
create table licenses (
  tenant_id uuid primary key,
  payload text not null,
  signature text not null
);

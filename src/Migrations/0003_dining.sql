-- Salle, commandes, cuisine, réservations, livraisons et impression.

create table dining_areas (
  id uuid primary key,
  tenant_id uuid not null,
  establishment_id uuid not null references establishments(id),
  name text not null,
  sort_order int not null default 0,
  is_active boolean not null default true,
  created_at timestamptz not null default now(),
  unique (id, establishment_id)
);

create table dining_tables (
  id uuid primary key,
  tenant_id uuid not null,
  establishment_id uuid not null references establishments(id),
  area_id uuid not null,
  name text not null,
  capacity int not null default 4,
  sort_order int not null default 0,
  status text not null default 'free' check (status in ('free','reserved','occupied','bill_requested','to_clean')),
  is_active boolean not null default true,
  version bigint not null default 1,
  created_at timestamptz not null default now(),
  unique (establishment_id, name),
  foreign key (area_id, establishment_id) references dining_areas(id, establishment_id)
);

-- sale_id pointe vers sales (migration des ventes, postérieure) : pas de clé étrangère ici.
create table orders (
  id uuid primary key,
  tenant_id uuid not null,
  establishment_id uuid not null references establishments(id),
  order_number text not null,
  table_id uuid references dining_tables(id),
  order_type text not null check (order_type in ('dine_in','takeaway','delivery')),
  status text not null default 'open' check (status in ('open','closed','cancelled')),
  guests int,
  waiter_id uuid references users(id),
  note text,
  idempotency_key text not null,
  version bigint not null default 1,
  created_at timestamptz not null default now(),
  updated_at timestamptz not null default now(),
  closed_at timestamptz,
  cancel_reason text,
  sale_id uuid,
  unique (establishment_id, idempotency_key)
);
create unique index ux_orders_open_table on orders(table_id) where status = 'open';
create index ix_orders_establishment_status on orders(establishment_id, status);

create table order_items (
  id uuid primary key,
  order_id uuid not null references orders(id),
  product_id uuid not null references products(id),
  product_name text not null,
  quantity numeric(14,4) not null check (quantity > 0),
  unit_price numeric(14,2) not null,
  notes text,
  station text not null default 'none',
  status text not null default 'draft' check (status in ('draft','new','in_preparation','ready','served','cancelled')),
  cancel_reason text,
  created_by uuid references users(id),
  created_at timestamptz not null default now(),
  sent_at timestamptz,
  ready_at timestamptz,
  served_at timestamptz,
  sale_id uuid,
  list_price numeric(14,2),
  promotion_id uuid,
  promotion_name text,
  version bigint not null default 1
);
create index ix_order_items_order on order_items(order_id);

create table order_item_batches (
  order_id uuid not null references orders(id),
  idempotency_key text not null,
  created_by uuid references users(id),
  primary key (order_id, idempotency_key)
);

create table reservations (
  id uuid primary key,
  tenant_id uuid not null,
  establishment_id uuid not null references establishments(id),
  table_id uuid references dining_tables(id),
  customer_id uuid references customers(id),
  name text not null,
  phone text,
  party_size int not null,
  starts_at timestamptz not null,
  duration_minutes int not null,
  note text,
  status text not null default 'booked' check (status in ('booked','arrived','cancelled','no_show')),
  order_id uuid references orders(id),
  cancel_reason text,
  created_by uuid references users(id),
  updated_at timestamptz not null default now(),
  version bigint not null default 1
);
create index ix_reservations_establishment_start on reservations(establishment_id, starts_at);

create table deliveries (
  order_id uuid primary key references orders(id),
  tenant_id uuid not null,
  establishment_id uuid not null references establishments(id),
  customer_id uuid references customers(id),
  customer_name text not null,
  phone text not null,
  address text not null,
  landmark text,
  fee numeric(14,2) not null default 0,
  note text,
  created_by uuid references users(id),
  driver_id uuid references users(id),
  status text not null default 'pending' check (status in ('pending','out','delivered','failed','cancelled')),
  failure_reason text,
  created_at timestamptz not null default now(),
  dispatched_at timestamptz,
  delivered_at timestamptz,
  updated_at timestamptz not null default now(),
  version bigint not null default 1
);

create table printers (
  id uuid primary key,
  tenant_id uuid not null,
  establishment_id uuid not null references establishments(id),
  name text not null,
  role text not null check (role in ('receipt','kitchen','bar')),
  connection text not null check (connection in ('browser','network')),
  host text,
  port int,
  paper_width int not null default 80 check (paper_width in (58, 80)),
  open_cash_drawer boolean not null default false,
  is_active boolean not null default true,
  created_at timestamptz not null default now()
);

-- source_id : vente ou commande selon source_type, donc sans clé étrangère.
create table print_jobs (
  id uuid primary key,
  tenant_id uuid not null,
  establishment_id uuid not null references establishments(id),
  printer_id uuid references printers(id),
  document_type text not null,
  source_type text not null,
  source_id uuid not null,
  document_number text,
  station text,
  copy_number int not null default 1,
  ticket jsonb not null,
  status text not null default 'pending' check (status in ('pending','printed','failed')),
  attempts int not null default 0,
  last_error text,
  next_attempt_at timestamptz not null default now(),
  created_by uuid references users(id),
  created_at timestamptz not null default now(),
  printed_at timestamptz
);
create index ix_print_jobs_pending on print_jobs(status, next_attempt_at);
create index ix_print_jobs_source on print_jobs(source_id, document_type);

-- 0002 : catalogue, promotions, stock, achats, clients, fidélité et coupons.
-- Montants numeric(14,2), quantités numeric(14,4) ; tenant_id sans table de référence.
-- sale_id (loyalty_movements, coupon_redemptions) et cash_session_id (customer_settlements) visent
-- des tables de la migration des ventes : pas de clé étrangère ici.

create table categories (
  id uuid primary key,
  tenant_id uuid not null,
  name varchar(150) not null,
  sort_order int not null default 0,
  is_active boolean not null default true,
  version bigint not null default 1,
  updated_at timestamptz not null default now()
);

create table products (
  id uuid primary key,
  tenant_id uuid not null,
  sku varchar(80),
  name varchar(200) not null,
  category_id uuid references categories(id),
  product_type text not null default 'simple',
  base_unit varchar(30) not null default 'unit',
  track_stock boolean not null default true,
  preparation_station text not null default 'none',
  description varchar(500),
  alert_threshold numeric(14,4),
  is_active boolean not null default true,
  is_system boolean not null default false,
  image_path text,
  last_cost numeric(14,2),
  version bigint not null default 1,
  created_at timestamptz not null default now(),
  updated_at timestamptz not null default now()
);
create unique index ux_products_tenant_sku on products(tenant_id, sku);

create table establishment_prices (
  establishment_id uuid not null references establishments(id),
  product_id uuid not null references products(id),
  price numeric(14,2) not null,
  alert_threshold numeric(14,4),
  version bigint not null default 1,
  updated_at timestamptz not null default now(),
  primary key (establishment_id, product_id)
);

create table product_barcodes (
  tenant_id uuid not null,
  barcode varchar(64) not null,
  product_id uuid not null references products(id),
  constraint product_barcodes_pkey primary key (tenant_id, barcode)
);
create index ix_product_barcodes_product on product_barcodes(product_id);

create table price_history (
  id uuid primary key,
  establishment_id uuid not null references establishments(id),
  product_id uuid not null references products(id),
  old_price numeric(14,2),
  new_price numeric(14,2) not null,
  changed_by uuid references users(id),
  changed_at timestamptz not null default now()
);
create index ix_price_history_product on price_history(product_id, changed_at);

create table recipe_lines (
  id uuid primary key,
  tenant_id uuid not null,
  product_id uuid not null references products(id),
  ingredient_id uuid not null references products(id),
  quantity numeric(14,4) not null,
  unique (product_id, ingredient_id)
);

create table promotions (
  id uuid primary key default gen_random_uuid(),
  tenant_id uuid not null,
  establishment_id uuid not null references establishments(id),
  name varchar(100) not null,
  kind text not null,
  value numeric(14,2) not null,
  scope text not null default 'all',
  category_id uuid references categories(id),
  product_ids uuid[],
  days int[],
  start_time time,
  end_time time,
  starts_on date,
  ends_on date,
  is_active boolean not null default true,
  version bigint not null default 1,
  updated_at timestamptz not null default now()
);

create table stock_movements (
  id uuid primary key,
  establishment_id uuid not null references establishments(id),
  product_id uuid not null references products(id),
  quantity_delta numeric(14,4) not null,
  movement_type text not null,
  source_type text not null,
  source_id uuid,
  source_line_id uuid,
  reason text,
  idempotency_key varchar(150),
  created_by uuid references users(id),
  unit_cost numeric(14,2),
  created_at timestamptz not null default now(),
  unique (establishment_id, idempotency_key)
);
create index ix_stock_movements_product on stock_movements(establishment_id, product_id);
create index ix_stock_movements_source on stock_movements(source_id);

create table stock_transfers (
  id uuid primary key,
  tenant_id uuid not null,
  from_establishment_id uuid not null references establishments(id),
  to_establishment_id uuid not null references establishments(id),
  reason text,
  idempotency_key varchar(150) not null,
  created_by uuid references users(id),
  created_at timestamptz not null default now(),
  unique (from_establishment_id, idempotency_key)
);

create table suppliers (
  id uuid primary key,
  tenant_id uuid not null,
  name varchar(150) not null,
  contact_name varchar(150),
  phone varchar(30),
  email varchar(150),
  notes varchar(500),
  is_active boolean not null default true,
  version bigint not null default 1,
  created_at timestamptz not null default now(),
  updated_at timestamptz not null default now(),
  unique (tenant_id, name)
);

create table purchase_orders (
  id uuid primary key,
  tenant_id uuid not null,
  establishment_id uuid not null references establishments(id),
  supplier_id uuid not null references suppliers(id),
  number text not null,
  status text not null default 'draft',
  expected_on date,
  notes varchar(500),
  total numeric(14,2) not null default 0,
  created_by uuid references users(id),
  created_at timestamptz not null default now(),
  version bigint not null default 1,
  updated_at timestamptz not null default now()
);

create table purchase_order_lines (
  id uuid primary key,
  purchase_order_id uuid not null references purchase_orders(id),
  product_id uuid not null references products(id),
  quantity numeric(14,4) not null,
  unit_cost numeric(14,2) not null,
  received_quantity numeric(14,4) not null default 0,
  unique (purchase_order_id, product_id)
);

create table purchase_receipts (
  id uuid primary key,
  purchase_order_id uuid not null references purchase_orders(id),
  idempotency_key varchar(150) not null,
  created_by uuid references users(id),
  unique (purchase_order_id, idempotency_key)
);

create table customers (
  id uuid primary key,
  tenant_id uuid not null,
  name varchar(150) not null,
  phone varchar(30),
  email varchar(150),
  notes varchar(500),
  marketing_consent boolean not null default false,
  consent_at timestamptz,
  credit_limit numeric(14,2),
  is_active boolean not null default true,
  created_by uuid references users(id),
  created_at timestamptz not null default now(),
  version bigint not null default 1,
  updated_at timestamptz not null default now(),
  unique (tenant_id, phone)
);

create table customer_settlements (
  id uuid primary key,
  tenant_id uuid not null,
  establishment_id uuid not null references establishments(id),
  customer_id uuid not null references customers(id),
  method text not null,
  amount numeric(14,2) not null,
  amount_tendered numeric(14,2),
  change_given numeric(14,2),
  cash_session_id uuid,
  idempotency_key varchar(140) not null,
  created_by uuid references users(id),
  created_at timestamptz not null default now(),
  unique (customer_id, idempotency_key)
);

create table loyalty_movements (
  id uuid primary key,
  tenant_id uuid not null,
  establishment_id uuid not null references establishments(id),
  customer_id uuid not null references customers(id),
  points int not null,
  kind text not null,
  sale_id uuid,
  reason text,
  created_by uuid references users(id),
  created_at timestamptz not null default now()
);
create index ix_loyalty_movements_customer on loyalty_movements(customer_id);
create index ix_loyalty_movements_sale on loyalty_movements(sale_id);

create table coupons (
  id uuid primary key,
  tenant_id uuid not null,
  establishment_id uuid references establishments(id),
  code varchar(40) not null,
  description varchar(150),
  kind text not null,
  value numeric(14,2) not null,
  min_amount numeric(14,2) not null default 0,
  max_uses int,
  valid_from date,
  valid_to date,
  is_active boolean not null default true,
  created_by uuid references users(id),
  version bigint not null default 1,
  updated_at timestamptz not null default now(),
  unique (tenant_id, code)
);

create table coupon_redemptions (
  id uuid primary key,
  coupon_id uuid not null references coupons(id),
  sale_id uuid not null,
  amount numeric(14,2) not null,
  status text not null default 'applied'
);
create index ix_coupon_redemptions_coupon on coupon_redemptions(coupon_id);
create index ix_coupon_redemptions_sale on coupon_redemptions(sale_id);

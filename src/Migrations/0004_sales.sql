-- Ventes, paiements, remboursements, caisses, sessions de caisse, clôtures Z.
-- Montants numeric(14,2), quantités numeric(14,4), horodatages timestamptz.

create table cash_registers (
  id uuid primary key,
  tenant_id uuid not null,
  establishment_id uuid not null references establishments(id),
  name text not null,
  is_active boolean not null default true
);
create index ix_cash_registers_establishment on cash_registers(establishment_id);

create table cash_sessions (
  id uuid primary key,
  tenant_id uuid not null,
  establishment_id uuid not null references establishments(id),
  cash_register_id uuid not null references cash_registers(id),
  opened_by uuid not null references users(id),
  opening_float numeric(14,2) not null check (opening_float >= 0),
  status text not null default 'open' check (status in ('open', 'closed')),
  opened_at timestamptz not null default now(),
  closed_by uuid references users(id),
  closed_at timestamptz,
  expected_cash numeric(14,2),
  counted_cash numeric(14,2),
  cash_difference numeric(14,2),
  closing_note text,
  version bigint not null default 1
);
-- Un utilisateur n'a qu'une session ouverte (partout) ; une caisse n'est occupée que par une session.
create unique index ux_cash_sessions_user_open on cash_sessions(opened_by) where status = 'open';
create unique index ux_cash_sessions_register_open on cash_sessions(cash_register_id) where status = 'open';
create index ix_cash_sessions_establishment on cash_sessions(establishment_id, status);

create table cash_movements (
  id uuid primary key,
  cash_session_id uuid not null references cash_sessions(id),
  movement_type text not null check (movement_type in ('sale_cash', 'cash_in', 'cash_out', 'refund_cash')),
  amount numeric(14,2) not null check (amount > 0),
  reason text,
  source_id uuid,
  created_by uuid not null references users(id)
);
create index ix_cash_movements_session on cash_movements(cash_session_id);

create table sales (
  id uuid primary key,
  tenant_id uuid not null,
  establishment_id uuid not null references establishments(id),
  idempotency_key text not null,
  document_number text not null,
  subtotal numeric(14,2) not null,
  discount_total numeric(14,2) not null default 0,
  tax_total numeric(14,2) not null default 0,
  grand_total numeric(14,2) not null check (grand_total >= 0),
  tax_included numeric(14,2) not null default 0,
  tax_label text,
  tax_rate numeric(6,3),
  coupon_amount numeric(14,2) not null default 0,
  loyalty_points_redeemed int not null default 0,
  loyalty_amount numeric(14,2) not null default 0,
  loyalty_points_earned int not null default 0,
  currency_code text not null,
  status text not null check (status in ('confirmed', 'partially_refunded', 'refunded', 'voided')),
  payment_status text not null default 'unpaid' check (payment_status in ('unpaid', 'partial', 'paid')),
  amount_paid numeric(14,2) not null default 0,
  refunded_total numeric(14,2) not null default 0,
  cash_session_id uuid references cash_sessions(id),
  order_id uuid references orders(id),
  customer_id uuid references customers(id),
  discount_reason text,
  discount_approved_by uuid references users(id),
  created_by uuid not null references users(id),
  completed_at timestamptz,
  voided_at timestamptz,
  voided_by uuid references users(id),
  void_reason text,
  version bigint not null default 1,
  created_at timestamptz not null default now(),
  constraint sales_establishment_id_idempotency_key_key unique (establishment_id, idempotency_key),
  unique (establishment_id, document_number)
);
create index ix_sales_establishment_created on sales(establishment_id, created_at);
create index ix_sales_cash_session on sales(cash_session_id);
create index ix_sales_customer on sales(customer_id);

create table sale_items (
  id uuid primary key,
  sale_id uuid not null references sales(id),
  product_id uuid not null references products(id),
  product_name text not null,
  quantity numeric(14,4) not null check (quantity > 0),
  unit_price numeric(14,2) not null,
  discount_amount numeric(14,2) not null default 0,
  tax_amount numeric(14,2) not null default 0,
  line_total numeric(14,2) not null,
  list_price numeric(14,2),
  promotion_id uuid references promotions(id),
  promotion_name text,
  refunded_quantity numeric(14,4) not null default 0,
  check (refunded_quantity >= 0 and refunded_quantity <= quantity)
);
create index ix_sale_items_sale on sale_items(sale_id);

create table payments (
  id uuid primary key,
  tenant_id uuid not null,
  establishment_id uuid not null references establishments(id),
  sale_id uuid not null references sales(id),
  method text not null check (method in ('cash', 'mobile_money', 'card', 'credit', 'other')),
  amount numeric(14,2) not null check (amount > 0),
  status text not null check (status in ('pending', 'confirmed', 'failed', 'cancelled')),
  provider_reference text,
  idempotency_key text not null,
  received_by uuid not null references users(id),
  cash_session_id uuid references cash_sessions(id),
  confirmed_at timestamptz,
  amount_tendered numeric(14,2),
  change_given numeric(14,2),
  failure_reason text,
  settlement_id uuid references customer_settlements(id),
  created_at timestamptz not null default now(),
  constraint payments_sale_id_idempotency_key_key unique (sale_id, idempotency_key)
);
create index ix_payments_establishment_created on payments(establishment_id, created_at);
create index ix_payments_cash_session on payments(cash_session_id);
create index ix_payments_settlement on payments(settlement_id);

-- Un remboursement manuel porte une clé d'idempotence ; ceux d'une annulation n'en ont pas et
-- rendent par mode de paiement d'origine, crédit client compris.
create table refunds (
  id uuid primary key,
  sale_id uuid not null references sales(id),
  tenant_id uuid not null,
  establishment_id uuid not null references establishments(id),
  amount numeric(14,2) not null check (amount > 0),
  method text not null check (method in ('cash', 'mobile_money', 'card', 'credit', 'other')),
  status text not null default 'completed',
  reason text not null,
  cash_session_id uuid references cash_sessions(id),
  idempotency_key text,
  created_by uuid not null references users(id),
  created_at timestamptz not null default now(),
  unique (sale_id, idempotency_key)
);
create index ix_refunds_establishment_created on refunds(establishment_id, created_at);

create table refund_items (
  id uuid primary key,
  refund_id uuid not null references refunds(id),
  sale_item_id uuid not null references sale_items(id),
  quantity numeric(14,4) not null check (quantity > 0)
);

-- Clôture Z : numérotée par établissement, chaînée par empreinte SHA-256.
create table daily_closings (
  id uuid primary key,
  tenant_id uuid not null,
  establishment_id uuid not null references establishments(id),
  number int not null check (number >= 1),
  period_start timestamptz not null,
  period_end timestamptz not null,
  sales_count int not null,
  gross numeric(14,2) not null,
  discounts numeric(14,2) not null,
  tax_included numeric(14,2) not null,
  refunds_count int not null,
  refunds_total numeric(14,2) not null,
  voided_count int not null,
  voided_total numeric(14,2) not null,
  net numeric(14,2) not null,
  cumulative_total numeric(16,2) not null,
  payments jsonb not null,
  taxes jsonb not null,
  first_document text,
  last_document text,
  open_sessions int not null,
  previous_hash text,
  hash text not null,
  closed_by uuid not null references users(id),
  closed_by_name text,
  created_at timestamptz not null default now(),
  unique (establishment_id, number)
);

-- Liens vers les ventes et les sessions, posés ici une fois ces tables créées.
alter table orders add foreign key (sale_id) references sales(id);
alter table order_items add foreign key (sale_id) references sales(id);
alter table coupon_redemptions add foreign key (sale_id) references sales(id);
alter table loyalty_movements add foreign key (sale_id) references sales(id);
alter table customer_settlements add foreign key (cash_session_id) references cash_sessions(id);
alter table stock_movements add foreign key (source_line_id) references sale_items(id);
create index ix_stock_movements_source_line on stock_movements(source_line_id, movement_type);

-- Test data: two related tables, a view, a materialized view and a procedure in schema sales.
CREATE SCHEMA sales;

CREATE TABLE sales.customers (
    id integer PRIMARY KEY,
    name text NOT NULL,
    country text,
    city text,
    vip boolean,
    token uuid,
    joined date
);

CREATE TABLE sales.orders (
    id integer PRIMARY KEY,
    customer_id integer NOT NULL REFERENCES sales.customers (id),
    amount numeric(10, 2),
    placed timestamptz,
    note text
);

CREATE VIEW sales.vip_customers AS SELECT id, name, city FROM sales.customers WHERE vip;

CREATE MATERIALIZED VIEW sales.order_totals AS
    SELECT customer_id, sum(amount) AS total FROM sales.orders GROUP BY customer_id;

CREATE PROCEDURE sales.add_bonus(INOUT total numeric, bonus numeric)
LANGUAGE plpgsql AS $$
BEGIN
    total := total + bonus;
END;
$$;

INSERT INTO sales.customers VALUES
    (1, 'Anna', 'France', 'Paris', true, 'a0eebc99-9c0b-4ef8-bb6d-6bb9bd380a11', '2023-01-15'),
    (2, 'Boris', 'Canada', 'Paris', false, 'b1eebc99-9c0b-4ef8-bb6d-6bb9bd380a22', '2023-06-01'),
    (3, 'Chen', 'Canada', 'Toronto', NULL, NULL, NULL);

INSERT INTO sales.orders VALUES
    (1, 1, 10.50, '2024-03-01 10:00:00+00', 'first'),
    (2, 1, 20.00, '2024-04-12 12:30:00+00', NULL),
    (3, 2, 5.25, '2024-05-20 08:15:00+00', 'small'),
    (4, 3, 100.00, '2024-06-30 18:45:00+00', 'large');

REFRESH MATERIALIZED VIEW sales.order_totals;

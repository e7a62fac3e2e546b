-- Stand-in for Amazon Redshift's catalog views: svv_tables and svv_columns over
-- information_schema, so that a PostgreSQL database answers the queries made for AmazonRedshift.
CREATE VIEW svv_tables AS
    SELECT table_schema::text AS table_schema, table_name::text AS table_name, table_type::text AS table_type
    FROM information_schema.tables;

CREATE VIEW svv_columns AS
    SELECT table_schema::text AS table_schema, table_name::text AS table_name, column_name::text AS column_name,
        is_nullable::text AS is_nullable, data_type::text AS data_type, ordinal_position::integer AS ordinal_position
    FROM information_schema.columns;

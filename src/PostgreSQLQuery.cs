namespace BoldReports.Data.PostgreSQL
{
    /// <summary>
    /// Class for used to store the constant queries.
    /// </summary>
    internal static class PostgreSQLQuery
    {
        /// <summary>
        /// Lists user schemas only, leaving out the catalog, toast and per-session temp schemas.
        /// The alias is quoted so it keeps its capital S, since PostgreSQL folds unquoted names to
        /// lower case.
        /// </summary>
        public const string SCHEMA = "SELECT SCHEMA_NAME AS \"Schema\" FROM INFORMATION_SCHEMA.SCHEMATA WHERE SCHEMA_NAME NOT IN ('information_schema', 'pg_catalog') AND SCHEMA_NAME NOT LIKE 'pg_toast%' AND SCHEMA_NAME NOT LIKE 'pg_temp_%' ORDER BY SCHEMA_NAME";

        public const string TABLE = "SELECT TABLE_SCHEMA AS Table_Schema, TABLE_NAME AS Table_Name FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'BASE TABLE'";

        /// <summary>
        /// The constant Table_Type tags each row, so views can be told apart from materialized
        /// views ('M_VIEW') when the lists are combined. Unquoted aliases come back lower-cased,
        /// e.g. table_schema.
        /// </summary>
        public const string VIEW = "SELECT TABLE_SCHEMA AS Table_Schema, TABLE_NAME AS Table_Name, 'VIEW' AS Table_Type FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'VIEW'";

        /// <summary>
        /// Materialized views are not listed in INFORMATION_SCHEMA.TABLES, so they are read from
        /// pg_matviews.
        /// </summary>
        public const string MATVIEW = "SELECT schemaname AS Table_Schema, matviewname AS Table_Name, 'M_VIEW' AS Table_Type FROM pg_matviews";

        public const string COLUMNS = "SELECT TABLE_SCHEMA AS Table_Schema, TABLE_NAME AS Table_Name, COLUMN_NAME AS Column_Name, IS_NULLABLE AS Is_Nullable, DATA_TYPE AS Data_Type, ORDINAL_POSITION AS Ordinal_Position FROM INFORMATION_SCHEMA.COLUMNS";

        /// <summary>
        /// INFORMATION_SCHEMA.COLUMNS leaves out materialized views, so these come from
        /// pg_attribute. attnum &gt; 0 skips system columns, attisdropped skips dropped ones, and
        /// relkind 'm' keeps only materialized views. Is_Nullable is mapped to YES/NO to match the
        /// COLUMNS query. format_type includes modifiers, e.g. "character varying(20)".
        /// </summary>
        public const string MATCOLUMNS = "SELECT s.nspname AS Table_Schema, t.relname AS Table_Name, a.attname AS Column_Name, CASE WHEN a.attnotnull THEN 'NO' ELSE 'YES' END AS Is_Nullable, pg_catalog.format_type(a.atttypid, a.atttypmod) AS Data_Type, a.attnum AS Ordinal_Position FROM pg_catalog.pg_attribute a JOIN pg_catalog.pg_class t ON a.attrelid = t.oid JOIN pg_catalog.pg_namespace s ON t.relnamespace = s.oid WHERE a.attnum > 0 AND NOT a.attisdropped AND t.relkind = 'm' AND s.nspname NOT LIKE 'pg_%' AND s.nspname != 'information_schema'";
        /// <summary>
        /// Matching on schema and table as well as constraint name keeps a same-named constraint
        /// elsewhere from adding columns. A composite key gives one row per column.
        /// </summary>
        public const string PRIMARYKEY = "SELECT kc.TABLE_SCHEMA AS Table_Schema, kc.TABLE_NAME AS Table_Name, kc.COLUMN_NAME AS Column_Name FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE kc ON kc.CONSTRAINT_NAME = tc.CONSTRAINT_NAME AND kc.CONSTRAINT_SCHEMA = tc.CONSTRAINT_SCHEMA AND kc.TABLE_NAME = tc.TABLE_NAME WHERE tc.CONSTRAINT_TYPE = 'PRIMARY KEY'";

        /// <summary>
        /// One row per key column. Matching ORDINAL_POSITION pairs each referencing column with the
        /// referenced column in the same place, so a two-column key gives two rows rather than
        /// four.
        /// </summary>
        public const string FOREIGNKEY = "SELECT kc.CONSTRAINT_NAME AS Table_Key, kc.TABLE_SCHEMA AS Table_Schema, kc.TABLE_NAME AS Table_Name, kc.COLUMN_NAME as Table_Field, rel.TABLE_SCHEMA AS Table_Rschema, rel.TABLE_NAME AS Table_Rname, rel.COLUMN_NAME AS Table_Rfield FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE kc ON tc.CONSTRAINT_SCHEMA = kc.CONSTRAINT_SCHEMA AND tc.CONSTRAINT_NAME = kc.CONSTRAINT_NAME JOIN INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS rc ON tc.CONSTRAINT_SCHEMA = rc.CONSTRAINT_SCHEMA AND tc.CONSTRAINT_NAME = rc.CONSTRAINT_NAME JOIN information_schema.key_column_usage rel ON rc.UNIQUE_CONSTRAINT_SCHEMA = rel.CONSTRAINT_SCHEMA AND rc.UNIQUE_CONSTRAINT_NAME = rel.CONSTRAINT_NAME AND kc.ORDINAL_POSITION = rel.ORDINAL_POSITION WHERE tc.CONSTRAINT_TYPE = 'FOREIGN KEY'";

        /// <summary>
        /// Template databases are left out.
        /// </summary>
        public const string DATABASES = "SELECT datname as \"DataBase\" FROM pg_database WHERE datistemplate = false";

        #region redshift query

        /// <summary>
        /// ORDER BY uses the quoted output alias.
        /// </summary>
        public const string REDSHIFTSCHEMA = "SELECT nspname AS \"Schema\" FROM pg_namespace WHERE nspname NOT LIKE 'pg_%' AND nspname != 'information_schema' ORDER BY \"Schema\"";

        /// <summary>
        /// External tables are listed together with base tables.
        /// </summary>
        public const string REDSHIFTTABLE = "SELECT table_schema AS Table_Schema, table_name AS Table_Name FROM SVV_TABLES WHERE table_type IN ('BASE TABLE','EXTERNAL TABLE')";

        /// <summary>
        /// Uses the same aliases as COLUMNS, so rows have the same shape on both servers.
        /// </summary>
        public const string REDSHIFTCOLUMNS = "SELECT table_schema AS Table_Schema, table_name AS Table_Name, column_name AS Column_Name, is_nullable AS Is_Nullable, data_type AS Data_Type, ordinal_position AS Ordinal_Position FROM svv_columns";

        #endregion
    }

    /// <summary>
    /// Enum to store Npgsql types constants.
    /// </summary>
    public enum PostgreSQLTypes : int
    {
        /// <summary>
        /// Data-Types CHAR.
        /// </summary>
        Char,
        
        /// <summary>/// Data-Types CHARACTER.
        /// </summary>
        Character,
        
        /// <summary>/// Data-Types CHARACTER_VARYING.
        /// </summary>
        CharacterVarying,
        
        /// <summary>/// Data-Types TEXT.
        /// </summary>
        Text,
        
        /// <summary>/// Data-Types NAME.
        /// </summary>
        Name,
        
        /// <summary>/// Data-Types VARCHAR.
        /// </summary>
        Varchar,
        
        /// <summary>/// Data-Types EXTERNAL_CHAR.
        /// </summary>
        ExternalChar,
        
        /// <summary>/// Data-Types SMALLINT.
        /// </summary>
        SmallInt,
        
        /// <summary>/// Data-Types INT.
        /// </summary>
        Int,
        
        /// <summary>/// Data-Types BIGINT.
        /// </summary>
        BigInt,
        
        /// <summary>/// Data-Types NUMERIC.
        /// </summary>
        Numeric,
        
        /// <summary>/// Data-Types REAL.
        /// </summary>
        Real,
        
        /// <summary>/// Data-Types DOUBLE_PRECISION.
        /// </summary>
        DoublePrecision,
        
        /// <summary>/// Data-Types SMALLSERIAL.
        /// </summary>
        SmallSerial,
        
        /// <summary>/// Data-Types SERIAL.
        /// </summary>
        Serial,
        
        /// <summary>/// Data-Types BIGSERIAL.
        /// </summary>
        BigSerial,
        
        /// <summary>/// Data-Types MONEY.
        /// </summary>
        Money,
        
        /// <summary>/// Data-Types DECIMAL.
        /// </summary>
        Decimal,
        
        /// <summary>/// Data-Types FLOAT.
        /// </summary>
        Float,
        
        /// <summary>/// Data-Types DATE.
        /// </summary>
        Date,
        
        /// <summary>/// Data-Types TIMESTAMP_WITHOUT_TIME_ZONE.
        /// </summary>
        TimeStampWithoutTimeZone,
        
        /// <summary>/// Data-Types TIMESTAMP_WITH_TIME_ZONE.
        /// </summary>
        TimeStampWithTimeZone,
        
        /// <summary>/// Data-Types TIME_WITHOUT_TIME_ZONE.
        /// </summary>
        TimeWithoutTimeZone,
        
        /// <summary>/// Data-Types TIME_WITH_TIME_ZONE.
        /// </summary>
        TimeWithTimeZone,
        
        /// <summary>/// Data-Types TIMESTAMP.
        /// </summary>
        TimeStamp,
        
        /// <summary>/// Data-Types BOOLEAN.
        /// </summary>
        Boolean,
        
        /// <summary>/// Data-Types UUID.
        /// </summary>
        UUID,
        
        /// <summary>/// Default Data-Types to indicate type is unsupported.
        /// </summary>
        UnSupported,
    }
}

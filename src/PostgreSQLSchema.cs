/*
 * Builds a tree of SchemaData nodes (database, schema, Tables/Views category, table or view,
 * column) from the catalog of a PostgreSQL or Amazon Redshift source. There are three ways in:
 * GetLazySchema returns one level per request, GetSchemaList loads the catalog in one batch and
 * builds the whole tree, and GetFilteredSchema returns only the branches whose schema, table or
 * view names match a search text. Each entry point builds an SSHConnection, then an
 * NpgsqlConnection from it, and runs catalog queries through extension.GetTable with named
 * parameters. The resulting DataTables are then cut per schema or table in memory with
 * DataTable.Select. IsRedShiftConnector switches queries to Redshift's SVV views and drops
 * materialized views.
 */
using BoldReports.RDL.Data;
using BoldReports.Web.ReportDesigner;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Npgsql;
using System;

namespace BoldReports.Data.PostgreSQL
{
    public class PostgreSQLSchema
    {

        /// <summary>
        /// Checks whether the connection is with RedShift
        /// </summary>
        /// <param name="extension"></param>
        /// <returns></returns>
        public bool IsRedShiftConnector(PostgreSQLData extension)
        {
            // The null-conditional chain makes a missing extension, missing ConnectionProperties
            // or null DataProvider compare unequal, so these cases fall back to the plain
            // PostgreSQL queries.
            return string.Equals(extension?.ConnectionProperties?.DataProvider, "amazonredshift", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// This method is used to obtain lazy schema.
        /// </summary>
        /// <param name="requestType"></param>
        /// <param name="schemaData"></param>
        /// <param name="extension"></param>
        /// <returns></returns>
        public SchemaData GetLazySchema(SchemaTypes requestType, Dictionary<string, string> schemaData, PostgreSQLData extension)
        {
            // Each key that is absent or null leaves its value as an empty string, so the branch
            // below still runs, only without that filter.
            var schemaName = string.Empty;
            var rootSchema = string.Empty;
            var tableName = string.Empty;
            var categoryName = string.Empty;

            // Table and view requests read RootSchema, not SchemaName. So a column request must
            // carry the owning schema under RootSchema and the table or view under TableName.
            if (schemaData != null && schemaData.Count > 0)
            {
                if (schemaData.ContainsKey("SchemaName") && schemaData["SchemaName"] != null)
                {
                    schemaName = schemaData["SchemaName"];
                }
                if (schemaData.ContainsKey("CategoryName") && schemaData["CategoryName"] != null)
                {
                    categoryName = schemaData["CategoryName"];
                }
                if (schemaData.ContainsKey("RootSchema") && schemaData["RootSchema"] != null)
                {
                    rootSchema = schemaData["RootSchema"];
                }
                if (schemaData.ContainsKey("TableName") && schemaData["TableName"] != null)
                {
                    tableName = schemaData["TableName"];
                }
            }

            // The using blocks are nested, so the NpgsqlConnection is disposed before the
            // SSHConnection it got its connection string from. The returns inside the switch still
            // pass through both disposals.
            using (SSHConnection sshTunnel = new SSHConnection(extension.ConnectionProperties.SSHConnectionSettings, extension.GetHostDetails(extension.ConnectionProperties.ConnectionString)))
            {
                using (NpgsqlConnection sqlConnection = new NpgsqlConnection(extension.GetConnectionString(sshTunnel)))
                {
                    // The switch picks exactly one query set. Database and Schema levels only list
                    // child names, while Table and View requests also load key information.
                    switch (requestType)
                    {
                        case SchemaTypes.Database:
                            return GetDatabaseData(sqlConnection, extension);

                        case SchemaTypes.Schema:
                            return GetSchemaData(sqlConnection, schemaName, extension);

                        // For a category request, RootSchema holds the schema and CategoryName
                        // holds "Tables" or "Views". Any other category name makes GetCategoryData
                        // return null.
                        case SchemaTypes.Category:
                            return GetCategoryData(sqlConnection, rootSchema, categoryName, extension);

                        // Tables and views share one path; requestType is passed through only so
                        // the returned node keeps the type that was asked for.
                        case SchemaTypes.Table:
                        case SchemaTypes.View:
                            return GetColumnData(sqlConnection, requestType, rootSchema, tableName, extension);
                    }
                }

            }

            // Reached for any request type the switch does not handle, such as Column, after both
            // connections have been disposed.
            return null;
        }

        /// <summary>
        /// This method is used to obtain database data.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="extension"></param>
        /// <returns></returns>
        public SchemaData GetDatabaseData(NpgsqlConnection connection, PostgreSQLData extension)
        {
            // Each schema row becomes a child node with only its name and type. Tables and views
            // are not read here, and hasChildLoaded is left unset on the children, unlike on the
            // root.
            var schema = GetSchemas(connection, extension);
            var data = new List<SchemaData>();
            foreach (DataRow row in schema.Rows)
            {
                var item = new SchemaData();
                // The "Schema" column name matches the quoted alias in the GetSchemas query for
                // both the Redshift and the PostgreSQL form.
                item.Name = row["Schema"].ToString();
                item.SchemaType = SchemaTypes.Schema;
                data.Add(item);
            }

            // The root takes its name from the connection's Database property, which comes from
            // the connection string built for the tunnel.
            return new SchemaData()
            {
                Name = connection.Database,
                SchemaType = SchemaTypes.Database,
                hasChildLoaded = true,
                Data = data
            };
        }

        /// <summary>
        /// This method is used to obtain schema data.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="schemaName"></param>
        /// <param name="extension"></param>
        /// <returns></returns>
        public SchemaData GetSchemaData(NpgsqlConnection connection, string schemaName, PostgreSQLData extension)
        {
            var data = new List<SchemaData>();
            var schema = new Dictionary<string, DataTable>();

            // Both queries are run only to learn whether the schema has any tables or views. The
            // rows are discarded, and the names are fetched again when the category itself is
            // expanded.
            schema.Add("Tables", GetTableSchema(connection, schemaName, extension));
            schema.Add("Views", GetViewSchema(connection, schemaName, extension));

            // A category node is added only when its query returned at least one row. A schema
            // with neither tables nor views gets an empty Data list, not null.
            if (schema["Tables"].Rows.Count > 0)
                data.Add(new SchemaData() { Name = "Tables", SchemaType = SchemaTypes.Category });
            if (schema["Views"].Rows.Count > 0)
                data.Add(new SchemaData() { Name = "Views", SchemaType = SchemaTypes.Category });

            return new SchemaData()
            {
                Name = schemaName,
                SchemaType = SchemaTypes.Schema,
                hasChildLoaded = true,
                Data = data
            };
        }

        /// <summary>
        /// This method is used to obtain category data.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="schemaName"></param>
        /// <param name="nodeName"></param>
        /// <param name="extension"></param>
        /// <returns></returns>
        public SchemaData GetCategoryData(NpgsqlConnection connection, string schemaName, string nodeName, PostgreSQLData extension)
        {
            // The comparison ignores case, so "Tables", "tables" and "TABLES" all select the table
            // branch.
            if (string.Equals(nodeName, "tables", StringComparison.InvariantCultureIgnoreCase))
            {
                var tables = GetTableSchema(connection, schemaName, extension);

                return GetTableData(tables, schemaName);
            }
            else if (string.Equals(nodeName, "views", StringComparison.InvariantCultureIgnoreCase))
            {
                var views = GetViewSchema(connection, schemaName, extension);

                return GetViewData(views, schemaName);
            }

            // Reached when the node name is neither category. GetTableData and GetViewData can
            // also return null when no row matches the schema.
            return null;
        }

        /// <summary>
        /// This method is used to obtain table data.
        /// </summary>
        /// <param name="tableData"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public SchemaData GetTableData(DataTable tableData, string name)
        {
            var data = new List<SchemaData>();

            // The schema name is put into a DataTable filter expression, so each single quote is
            // doubled; for example o'brien becomes 'o''brien'. The rows are already limited to
            // this schema by the query, so this filter matters mainly when the table holds several
            // schemas, as in GetFilteredSchema.
            foreach (var row in tableData.Select("Table_Schema ='" + name.Replace("'", "''") + "'"))
            {
                var item = new SchemaData();
                item.Name = row["Table_Name"].ToString();
                item.SchemaType = SchemaTypes.Table;
                data.Add(item);
            }

            // An empty match returns null rather than an empty category, and callers such as
            // GetFilteredSchema rely on that null to drop the node.
            if (data.Count > 0)
            {
                return new SchemaData()
                {
                    Name = "Tables",
                    Data = data,
                    SchemaType = SchemaTypes.Category,
                    hasChildLoaded = true,
                };
            }


            return null;
        }


        /// <summary>
        /// This method is used to obtain view data.
        /// </summary>
        /// <param name="viewData"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public SchemaData GetViewData(DataTable viewData, string name)
        {
            var data = new List<SchemaData>();

            // Same filter as GetTableData. Regular views and materialized views both come back
            // from GetViewSchema and are marked as View alike.
            foreach (var row in viewData.Select("Table_Schema ='" + name.Replace("'", "''") + "'"))
            {
                var item = new SchemaData();
                item.Name = row["Table_Name"].ToString();
                item.SchemaType = SchemaTypes.View;
                data.Add(item);
            }
            if (data.Count > 0)
            {
                return new SchemaData()
                {
                    Name = "Views",
                    Data = data,
                    SchemaType = SchemaTypes.Category,
                    hasChildLoaded = true,
                };
            }

            return null;
        }

        /// <summary>
        /// This method is used to obtain columns data.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="requestType"></param>
        /// <param name="schemaName"></param>
        /// <param name="nodeName"></param>
        /// <param name="extension"></param>
        /// <returns></returns>
        public SchemaData GetColumnData(NpgsqlConnection connection, SchemaTypes requestType, string schemaName, string nodeName, PostgreSQLData extension)
        {
            var data = new List<SchemaData>();
            var schema = new Dictionary<string, DataTable>();
            // The three queries are filtered to the one schema and table. Columns are built first
            // and keys applied afterwards, because UpdateColumnKeys marks column nodes that must
            // already exist.
            schema.Add("Columns", GetColumnSchema(connection, schemaName, nodeName, extension));
            schema.Add("ForeignKeys", GetForeignKeySchema(connection, schemaName, nodeName, extension));
            schema.Add("PrimaryKeys", GetPrimaryKeySchema(connection, schemaName, nodeName, extension));

            // When schema or node name is empty, the column query drops its filter. The in-memory
            // filter here still keeps only rows whose schema and table equal the given names.
            var columnData = GetColumns(schema, schemaName, nodeName);

            // A table or view with no matching columns gets Data set to null instead of an empty
            // list.
            var tableItem = new SchemaData()
            {
                Name = nodeName,
                SchemaType = requestType,
                hasChildLoaded = true,
                Data = columnData.Any() ? columnData : null,
            };

            data.Add(tableItem);

            // The list holds only this one node, so UpdateColumnKeys can only mark columns of this
            // table. It changes the column objects inside tableItem in place, which is why
            // tableItem itself is returned.
            UpdateColumnKeys(schema, data, schemaName);

            return tableItem;

        }

        /// <summary>
        /// This method is used to obtain columns by table name.
        /// </summary>
        /// <param name="schema"></param>
        /// <param name="schemaname"></param>
        /// <param name="tablename"></param>
        /// <returns></returns>
        public List<SchemaData> GetColumns(Dictionary<string, DataTable> schema, string schemaname, string tablename)
        {
            var data = new List<SchemaData>();
            // Both the schema and the table name are quote-doubled for the DataTable filter. Rows
            // keep the order of the query, which sorts by table name and ordinal position.
            foreach (var row in schema["Columns"].Select(string.Format("Table_Schema ='{0}' and Table_Name ='{1}'", schemaname.Replace("'", "''"), tablename.Replace("'", "''"))))
            {
                var item = new SchemaData();
                item.Name = row["Column_Name"].ToString();
                item.SchemaType = SchemaTypes.Column;
                item.hasChildLoaded = true;
                // Is_Nullable is compared after lower-casing, so "YES" and "yes" both give true.
                // The materialized-view part of the column query produces the same YES/NO text.
                item.Field = new Column
                {
                    IsNullable = row["Is_Nullable"].ToString().ToLower() == "yes",
                    DataType = PostgreSQLHelper.GetDataType(PostgreSQLHelper.getPostgreSQLEnum(row["DATA_TYPE"].ToString())).ToString(),
                };
                data.Add(item);
            }

            return data;
        }

        /// <summary>
        /// This method is used to update column keys values.
        /// </summary>
        /// <param name="schema"></param>
        /// <param name="data"></param>
        /// <param name="schemaName"></param>
        public void UpdateColumnKeys(Dictionary<string, DataTable> schema, List<SchemaData> data, string schemaName)
        {
            // Foreign key rows are cut to the schema, then matched to nodes by exact table name
            // and to columns by exact column name. Rows for tables not in data are skipped.
            var relations = schema["ForeignKeys"].Select("Table_Schema ='" + schemaName.Replace("'", "''") + "'");
            foreach (var row in relations)
            {
                // Only the top-level nodes in data are searched. The first node with the row's
                // table name wins, and a column that is not found is left unmarked.
                var tables = data.Where(t => t.Name == row["Table_Name"].ToString());
                if (tables.Any())
                {
                    var columns = tables.First().Data.Where(t => t.Name == row["Table_Field"].ToString());
                    if (columns.Any())
                    {
                        var item = columns.First();
                        item.Field.IsForeignKey = true;

                        // For a composite foreign key there is one row per column, so each column
                        // gets its own ForeignKey. For example, (a, b) referencing (x, y) marks a
                        // with x and b with y. If a column belongs to two foreign keys, the later
                        // row overwrites the earlier one.
                        item.Field.ForeignKey = new ForeignKey
                        {
                            Constraint = "c",
                            Field = row["Table_Field"].ToString(),
                            RelationField = row["Table_Rfield"].ToString(),
                            RelationSchema = row["Table_Rschema"].ToString(),
                            RelationTable = row["Table_Rname"].ToString(),
                            Schema = row["Table_Schema"].ToString(),
                            Table = row["Table_Name"].ToString()
                        };
                    }
                }
            }


            // Primary key rows need only a table and column name. A composite key has one row per
            // column, so every column in it is flagged.
            var columnKeys = schema["PrimaryKeys"].Select("Table_Schema ='" + schemaName.Replace("'", "''") + "'");
            foreach (var row in columnKeys)
            {
                var tables = data.Where(t => t.Name == row["Table_Name"].ToString());
                if (tables.Any())
                {
                    var columns = tables.First().Data.Where(t => t.Name == row["Column_Name"].ToString());
                    if (columns.Any())
                    {
                        var item = columns.First();
                        item.Field.IsPrimaryKey = true;
                    }
                }
            }
        }

        /// <summary>
        /// This method is used to obtain schema.
        /// </summary>
        /// <param name="extension"></param>
        /// <returns></returns>
        public SchemaData GetSchemaList(PostgreSQLData extension)
        {
            var name = string.Empty;
            // GetSchema runs all six catalog queries over one connection and returns the database
            // name through the out parameter. The rest of the tree is then built from those
            // DataTables with no further queries.
            var schema = GetSchema(out name, extension);
            if (schema != null)
            {
                var data = new List<SchemaData>();
                // Every schema is listed, including those without tables or views. Those get Data
                // set to null but still show hasChildLoaded as true.
                foreach (DataRow row in schema["Schema"].Rows)
                {
                    var schemaItem = new SchemaData()
                    {
                        Name = row["Schema"].ToString(),
                        SchemaType = SchemaTypes.Schema,
                    };

                    var schemaColumns = new List<SchemaData>();
                    // GetTableList and GetViewList return null when the schema has nothing of that
                    // kind, and only non-null categories are added.
                    var tables = GetTableList(schema, schemaItem.Name);
                    if (tables != null)
                        schemaColumns.Add(tables);

                    var views = GetViewList(schema, schemaItem.Name);
                    if (views != null)
                        schemaColumns.Add(views);
                    schemaItem.hasChildLoaded = true;
                    schemaItem.Data = schemaColumns.Any() ? schemaColumns : null;
                    data.Add(schemaItem);
                }


                // The database name comes from the out parameter of GetSchema, the connection's
                // Database value read while the connection was alive.
                return new SchemaData()
                {
                    Name = name,
                    SchemaType = SchemaTypes.Database,
                    hasChildLoaded = true,
                    Data = data
                };
            }

            return null;
        }

        /// <summary>
        /// This method is used to obtain table list.
        /// </summary>
        /// <param name="schema"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public SchemaData GetTableList(Dictionary<string, DataTable> schema, string name)
        {
            var data = new List<SchemaData>();

            // For each table, columns are cut from the shared Columns table by schema and table
            // name. No query is run per table.
            foreach (var row in schema["Tables"].Select("Table_Schema ='" + name.Replace("'", "''") + "'"))
            {
                var item = new SchemaData();
                item.Name = row["Table_Name"].ToString();
                item.SchemaType = SchemaTypes.Table;
                // GetColumns expects the dictionary to hold a Columns entry, which GetSchema
                // supplies.
                var columnData = GetColumns(schema, name, item.Name);
                item.Data = columnData.Any() ? columnData : null;
                item.hasChildLoaded = true;
                data.Add(item);
            }

            if (data.Count > 0)
            {
                // Keys are applied once for all tables of the schema, after every table node has
                // its columns; a table whose Data is null has no columns to mark.
                UpdateColumnKeys(schema, data, name);
                return new SchemaData()
                {
                    Name = "Tables",
                    Data = data,
                    SchemaType = SchemaTypes.Category,
                    hasChildLoaded = true,
                };
            }

            return null;
        }

        /// <summary>
        /// This method is used to obtain view list.
        /// </summary>
        /// <param name="schema"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public SchemaData GetViewList(Dictionary<string, DataTable> schema, string name)
        {
            var data = new List<SchemaData>();

            // The Views table contains both regular and materialized views, and both are built the
            // same way here.
            foreach (var row in schema["Views"].Select("Table_Schema ='" + name.Replace("'", "''") + "'"))
            {
                var item = new SchemaData();
                item.Name = row["Table_Name"].ToString();
                item.SchemaType = SchemaTypes.View;
                var columnData = GetColumns(schema, name, item.Name);
                item.Data = columnData.Any() ? columnData : null;
                item.hasChildLoaded = true;
                data.Add(item);
            }
            if (data.Count > 0)
            {
                // The same foreign and primary key rows are matched against view names as against
                // table names.
                UpdateColumnKeys(schema, data, name);
                return new SchemaData()
                {
                    Name = "Views",
                    Data = data,
                    SchemaType = SchemaTypes.Category,
                    hasChildLoaded = true,
                };
            }

            return null;
        }

        /// <summary>
        /// This method is used to obtain schema.
        /// </summary>
        /// <param name="dbName"></param>
        /// <param name="extension"></param>
        /// <returns></returns>
        public Dictionary<string, DataTable> GetSchema(out string dbName, PostgreSQLData extension)
        {
            var schema = new Dictionary<string, DataTable>();
            dbName = string.Empty;
            // Uses the same tunnel-then-connection pattern as GetLazySchema; the NpgsqlConnection
            // is disposed before the SSHConnection.
            using (SSHConnection sshTunnel = new SSHConnection(extension.ConnectionProperties.SSHConnectionSettings, extension.GetHostDetails(extension.ConnectionProperties.ConnectionString)))
            {
                using (NpgsqlConnection sqlConnection = new NpgsqlConnection(extension.GetConnectionString(sshTunnel)))
                {
                    // The database name is read before the queries and handed out only after all
                    // of them finish.
                    var databaseName = sqlConnection.Database;

                    schema.Add("Schema", GetSchemas(sqlConnection, extension));
                    schema.Add("Tables", GetTableSchema(sqlConnection, "", extension));
                    schema.Add("Views", GetViewSchema(sqlConnection, "", extension));
                    // Because the table name is empty, BuildColumnQuery drops its WHERE filter, so
                    // the database name passed as schema does not limit the query. Columns of
                    // every schema are returned.
                    schema.Add("Columns", GetColumnSchema(sqlConnection, databaseName, "", extension));
                    schema.Add("ForeignKeys", GetForeignKeySchema(sqlConnection, "", "", extension));
                    // Empty schema and table names make both key queries return the keys of the
                    // whole database.
                    schema.Add("PrimaryKeys", GetPrimaryKeySchema(sqlConnection, "", "", extension));

                    dbName = databaseName;
                }
            }

            return schema;
        }

        /// <summary>
        /// This method is used to obtain schemas.
        /// </summary>
        /// <param name="dbConnection"></param>
        /// <param name="extension"></param>
        /// <returns></returns>
        public DataTable GetSchemas(NpgsqlConnection dbConnection, PostgreSQLData extension)
        {
			// The quoted "Schema" alias keeps that exact case in the result, which is the name the
			// row lookups use. The PostgreSQL form leaves out information_schema, pg_catalog and
			// the pg_toast and pg_temp_ schemas; the Redshift form leaves out names matching pg_%
			// and information_schema.
			string query = IsRedShiftConnector(extension) ? "SELECT nspname AS \"Schema\" FROM pg_namespace WHERE nspname NOT LIKE 'pg_%' AND nspname != 'information_schema' ORDER BY \"Schema\""
				: "SELECT SCHEMA_NAME AS \"Schema\" FROM INFORMATION_SCHEMA.SCHEMATA WHERE SCHEMA_NAME NOT IN ('information_schema', 'pg_catalog') AND SCHEMA_NAME NOT LIKE 'pg_toast%' AND SCHEMA_NAME NOT LIKE 'pg_temp_%' ORDER BY SCHEMA_NAME";
            return extension.GetTable(dbConnection, query, null);
        }

        /// <summary>
        /// This method is used to obtain tables schema.
        /// </summary>
        /// <param name="dbConnection"></param>
        /// <param name="schema"></param>
        /// <param name="extension"></param>
        /// <returns></returns>
        public DataTable GetTableSchema(NpgsqlConnection dbConnection, string schema, PostgreSQLData extension)
        {
            // For Redshift the schema value is lower-cased before binding, and a null schema binds
            // as an empty string in both forms.
            var dbParams = new Dictionary<string, string>()
            {
                ["@schema"] = IsRedShiftConnector(extension) ? schema?.ToLower() ?? string.Empty : schema ?? string.Empty
            };
            // The TableFilter custom property is a comma-separated list of name fragments. When it
            // is set, only tables whose lower-cased name contains one of the fragments are
            // returned.
            var tableFilterText = ExtensionUtil.GetCustomProperty("TableFilter", extension.ConnectionProperties);
            // For example, "Sales, Orders" gives (LOWER(Table_Name) LIKE '%' || @tableFilter0 ||
            // '%' OR LOWER(Table_Name) LIKE '%' || @tableFilter1 || '%'), with the parameters
            // "sales" and "orders" added to dbParams.
            var tableFilter = string.IsNullOrEmpty(tableFilterText) ? string.Empty : " (" + this.GetFilterQuery("LOWER(Table_Name)", tableFilterText.ToLower(), dbParams) + ")";
            // With no schema only the table filter is left, which may be empty. With a schema the
            // condition is "Table_Schema = @schema", followed by " AND " and the table filter when
            // there is one.
            var schemaFilterQuery = string.IsNullOrEmpty(schema) ? tableFilter : " Table_Schema = @schema"
                + (string.IsNullOrEmpty(tableFilter) ? string.Empty : " AND " + tableFilter);
			// Redshift: external tables (Redshift Spectrum) use svv_tables with table_type 'EXTERNAL TABLE', not information_schema.tables
			string query = IsRedShiftConnector(extension) ? "SELECT table_schema AS Table_Schema, table_name AS Table_Name FROM SVV_TABLES WHERE table_type IN ('BASE TABLE','EXTERNAL TABLE')" : "SELECT TABLE_SCHEMA AS Table_Schema, TABLE_NAME AS Table_Name FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'BASE TABLE'";
            // Both base queries already end in a WHERE clause, so any extra condition is joined
            // with AND.
            var schemaCondition = string.IsNullOrEmpty(schemaFilterQuery) ? string.Empty : " AND " + schemaFilterQuery;
            query = query + schemaCondition + " ORDER BY Table_Name ASC;";
            return extension.GetTable(dbConnection, query, dbParams);
        }

        /// <summary>
        /// This method is used to obtain views schema.
        /// </summary>
        /// <param name="dbConnection"></param>
        /// <param name="schema"></param>
        /// <param name="extension"></param>
        /// <returns></returns>
        public DataTable GetViewSchema(NpgsqlConnection dbConnection, string schema, PostgreSQLData extension)
        {
            // The schema is bound as given, without the lower-casing or null handling used for
            // tables.
            var dbParams = new Dictionary<string, string>()
            {
                ["@schema"] = schema
            };

            // As with tables, the schema condition applies only when a schema is given.
            var query = "SELECT TABLE_SCHEMA AS Table_Schema, TABLE_NAME AS Table_Name, 'VIEW' AS Table_Type FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'VIEW'" + (string.IsNullOrEmpty(schema) ? string.Empty : " AND Table_Schema = @schema");

			// Redshift does not have pg_matviews; skip materialized views for Redshift
			string viewQuery = IsRedShiftConnector(extension) ? string.Empty : " UNION ALL SELECT schemaname AS Table_Schema, matviewname AS Table_Name, 'M_VIEW' AS Table_Type FROM pg_matviews" + (string.IsNullOrEmpty(schema) ? string.Empty : " WHERE schemaname = @schema");

			// The Redshift form has no union; in the PostgreSQL form regular views are tagged
			// 'VIEW' and materialized views 'M_VIEW' in Table_Type.
			query = query + viewQuery;
            // The ORDER BY follows the union, so it sorts the combined list of both view kinds by
            // name.
            query = query + " ORDER BY Table_Name ASC;";
            return extension.GetTable(dbConnection, query, dbParams);
        }

        /// <summary>
        /// This method is used to obtain column schema.
        /// </summary>
        /// <param name="dbConnection"></param>
        /// <param name="schema"></param>
        /// <param name="tableName"></param>
        /// <param name="extension"></param>
        /// <returns></returns>
        public DataTable GetColumnSchema(NpgsqlConnection dbConnection, string schema, string tableName, PostgreSQLData extension)
        {
            var dbParams = new Dictionary<string, string>()
            {
                ["@schema"] = schema,
                ["@tableName"] = tableName,
            };

            // The parameters are built here, but the query text decides whether they are
            // referenced. BuildColumnQuery leaves them out when either name is empty.
            bool isRedshift = IsRedShiftConnector(extension);
            var query = BuildColumnQuery(schema, tableName, isRedshift);
            return extension.GetTable(dbConnection, query, dbParams);
        }

        /// <summary>
        /// Builds the SQL query for retrieving column schema information.
        /// </summary>
        private string BuildColumnQuery(string schema, string tableName, bool isRedshift)
        {
            // The filter is applied only when both schema and table are given. If either is empty,
            // columns of all tables and views are returned.
            var filterCondition = string.IsNullOrEmpty(schema) || string.IsNullOrEmpty(tableName) ? string.Empty : " WHERE Table_Schema = @schema AND Table_Name = @tableName";

            // Redshift uses svv_columns which has the same columns as INFORMATION_SCHEMA.COLUMNS
            var baseQuery = isRedshift ? "SELECT table_schema AS Table_Schema, table_name AS Table_Name, column_name AS Column_Name, is_nullable AS Is_Nullable, data_type AS Data_Type, ordinal_position AS Ordinal_Position FROM svv_columns" : "SELECT TABLE_SCHEMA AS Table_Schema, TABLE_NAME AS Table_Name, COLUMN_NAME AS Column_Name, IS_NULLABLE AS Is_Nullable, DATA_TYPE AS Data_Type, ORDINAL_POSITION AS Ordinal_Position FROM INFORMATION_SCHEMA.COLUMNS";
            var query = baseQuery + filterCondition;

            // INFORMATION_SCHEMA.COLUMNS does not list materialized views, so their columns are
            // read from pg_attribute. attnum > 0 skips system columns, attisdropped skips dropped
            // ones and relkind 'm' picks materialized views. format_type includes the type
            // modifier, for example "character varying(20)", while information_schema gives
            // "character varying".
            string viewQuery = isRedshift ? string.Empty : " UNION ALL SELECT"
                + " s.nspname AS Table_Schema,"
                + " t.relname AS Table_Name, a.attname AS Column_Name,"
                + " CASE WHEN a.attnotnull THEN 'NO' ELSE 'YES' END AS Is_Nullable,"
                + " pg_catalog.format_type(a.atttypid, a.atttypmod) AS Data_Type,"
                + " a.attnum AS Ordinal_Position"
                + " FROM pg_catalog.pg_attribute a"
                + " JOIN pg_catalog.pg_class t ON a.attrelid = t.oid"
                + " JOIN pg_catalog.pg_namespace s ON t.relnamespace = s.oid"
                + " WHERE a.attnum > 0 AND NOT a.attisdropped"
                + " AND t.relkind = 'm' AND s.nspname NOT LIKE 'pg_%' AND s.nspname != 'information_schema'"
                + (string.IsNullOrEmpty(filterCondition) ? string.Empty : " AND s.nspname = @schema AND t.relname = @tableName");

            query = query + viewQuery;
            // Ordering by table name and then ordinal position keeps each table's columns in their
            // declared order, and GetColumns relies on that.
            query = query + " ORDER BY Table_Name ASC, Ordinal_Position ASC;";
            return query;
        }

        /// <summary>
        /// This method is used to obtain primary key schema.
        /// </summary>
        /// <param name="dbConnection"></param>
        /// <param name="schema"></param>
        /// <param name="tableName"></param>
        /// <param name="extension"></param>
        /// <returns></returns>
        public DataTable GetPrimaryKeySchema(NpgsqlConnection dbConnection, string schema, string tableName, PostgreSQLData extension)
        {
            var dbParams = new Dictionary<string, string>()
            {
                ["@schema"] = schema,
                ["@tableName"] = tableName,
            };

			// With either name empty there is no condition, and the query returns primary key
			// columns for every table in the database.
			var condition = string.IsNullOrEmpty(schema) || string.IsNullOrEmpty(tableName) ? string.Empty : " AND kc.TABLE_SCHEMA = @schema AND kc.TABLE_NAME = @tableName";
			// The join on constraint name, schema and table name ties each PRIMARY KEY constraint
			// to its columns, giving one row per key column.
			var query = "SELECT kc.TABLE_SCHEMA AS Table_Schema, kc.TABLE_NAME AS Table_Name, kc.COLUMN_NAME AS Column_Name FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE kc ON kc.CONSTRAINT_NAME = tc.CONSTRAINT_NAME AND kc.CONSTRAINT_SCHEMA = tc.CONSTRAINT_SCHEMA AND kc.TABLE_NAME = tc.TABLE_NAME WHERE tc.CONSTRAINT_TYPE = 'PRIMARY KEY'" + condition + " ORDER BY kc.TABLE_SCHEMA, kc.TABLE_NAME, kc.CONSTRAINT_NAME;";
			return extension.GetTable(dbConnection, query, dbParams);
		}

		/// <summary>
		/// This method is used to obtain foreign key schema.
		/// </summary>
		/// <param name="dbConnection"></param>
		/// <param name="schema"></param>
		/// <param name="tableName"></param>
		/// <param name="extension"></param>
		/// <returns></returns>
		public DataTable GetForeignKeySchema(NpgsqlConnection dbConnection, string schema, string tableName, PostgreSQLData extension)
        {
            var dbParams = new Dictionary<string, string>()
            {
                ["@schema"] = schema,
                ["@tableName"] = tableName,
            };

			// The statement's closing semicolon is part of both branches, since the condition is
			// the last thing appended to the query.
			var condition = string.IsNullOrEmpty(schema) || string.IsNullOrEmpty(tableName) ? ";" : " AND kc.TABLE_SCHEMA = @schema AND kc.TABLE_NAME = @tableName;";
			// Table_Key is the constraint's name. The join on kc.ORDINAL_POSITION =
			// rel.ORDINAL_POSITION pairs each column of a composite foreign key with the
			// referenced column at the same position.
			var query = "SELECT kc.CONSTRAINT_NAME AS Table_Key, kc.TABLE_SCHEMA AS Table_Schema, kc.TABLE_NAME AS Table_Name, kc.COLUMN_NAME as Table_Field, rel.TABLE_SCHEMA AS Table_Rschema, rel.TABLE_NAME AS Table_Rname, rel.COLUMN_NAME AS Table_Rfield FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE kc ON tc.CONSTRAINT_SCHEMA = kc.CONSTRAINT_SCHEMA AND tc.CONSTRAINT_NAME = kc.CONSTRAINT_NAME JOIN INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS rc ON tc.CONSTRAINT_SCHEMA = rc.CONSTRAINT_SCHEMA AND tc.CONSTRAINT_NAME = rc.CONSTRAINT_NAME JOIN information_schema.key_column_usage rel ON rc.UNIQUE_CONSTRAINT_SCHEMA = rel.CONSTRAINT_SCHEMA AND rc.UNIQUE_CONSTRAINT_NAME = rel.CONSTRAINT_NAME AND kc.ORDINAL_POSITION = rel.ORDINAL_POSITION WHERE tc.CONSTRAINT_TYPE = 'FOREIGN KEY'" + condition;

			return extension.GetTable(dbConnection, query, dbParams);
        }

        private string GetFilterQuery(string filterKey, string filterValue, Dictionary<string, string> dbParams)
        {
            var index = 0;
            // Blank entries are removed before Select, so the index counts only real fragments.
            // For example, "a,,b" binds @tableFilter0 = "a" and @tableFilter1 = "b". ToArray runs
            // the lambda once per fragment, in order.
            string[] conditions = filterValue.Split(',').Where(name => !string.IsNullOrWhiteSpace(name)).Select(name =>
            {
                var paramName = "@tableFilter" + index++;
                dbParams[paramName] = name.Trim();
                return filterKey + " LIKE '%' || " + paramName + " || '%'";
            }).ToArray();
            // Callers lower-case the filter value and compare against LOWER(Table_Name), so the
            // match is a case-insensitive substring match.
            string query = string.Join(" OR ", conditions);

            return query;
        }

        /// <summary>
        /// Get the schema based on filter text
        /// </summary>
        /// <param name="schemaDataInfo"></param>
        /// <param name="extension"></param>
        /// <returns></returns>
        public SchemaData GetFilteredSchema(Dictionary<string, string> schemaDataInfo, PostgreSQLData extension)
        {
            // Without a non-null FilterText entry no connection is opened and null is returned.
            if (schemaDataInfo != null && schemaDataInfo.Count > 0)
            {
                if (schemaDataInfo.ContainsKey("FilterText") && schemaDataInfo["FilterText"] != null)
                {
                    var filterText = schemaDataInfo["FilterText"];
                    using (SSHConnection sshTunnel = new SSHConnection(extension.ConnectionProperties.SSHConnectionSettings, extension.GetHostDetails(extension.ConnectionProperties.ConnectionString)))
                    {
                        using (NpgsqlConnection sqlConnection = new NpgsqlConnection(extension.GetConnectionString(sshTunnel)))
                        {
                            // One connection serves all three queries: the full schema list and
                            // the pre-filtered tables and views. Matching by schema is then done
                            // in memory.
                            var schema = GetSchemas(sqlConnection, extension);

                            // The table and view queries leave out schemas whose names contain the
                            // filter text, because such schemas are added below as whole nodes.
                            var tableTable = GetFilteredTable(sqlConnection, extension, filterText);

                            var viewTable = GetFilteredView(sqlConnection, extension, filterText);

                            var data = new List<SchemaData>();
                            foreach (DataRow row in schema.Rows)
                            {
                                // The schema name is matched ignoring case. For filter "ord",
                                // schema "orders" is added as a bare node with no children, while
                                // schema "public" with table "order_items" becomes public > Tables
                                // > order_items.
                                var schemaName = row["Schema"].ToString();

                                //If schema is found, will resolve all dependency objects.
                                if (schemaName.Contains(filterText, StringComparison.OrdinalIgnoreCase))
                                {
                                    var item = new SchemaData();
                                    item.Name = schemaName;
                                    item.SchemaType = SchemaTypes.Schema;
                                    data.Add(item);
                                }
                                else
                                {
                                    // GetTableData and GetViewData return null when the schema has
                                    // no matching rows; those nulls are removed so that a schema
                                    // with no matches is left out.
                                    var childs = new List<SchemaData>();

                                    childs.Add(GetTableData(tableTable, schemaName));
                                    childs.Add(GetViewData(viewTable, schemaName));

                                    childs.RemoveAll(item => item == null);

                                    if (childs.Any())
                                    {
                                        var item = new SchemaData();
                                        item.Name = schemaName;
                                        item.SchemaType = SchemaTypes.Schema;
                                        item.Data = childs;
                                        item.hasChildLoaded = true;
                                        data.Add(item);
                                    }
                                }
                            }

                            // An empty result gives null rather than a database node with no
                            // children.
                            if (data.Any())
                            {
                                return new SchemaData()
                                {
                                    Name = sqlConnection.Database,
                                    SchemaType = SchemaTypes.Database,
                                    hasChildLoaded = true,
                                    Data = data
                                };
                            }
                        }
                    }
                }
            }

            // An empty FilterText passes the check above and, since every name contains the empty
            // string, each schema is added as a bare node. The table and view queries return no
            // rows in that case because NOT LIKE '%%' excludes everything.
            return null;
        }

        /// <summary>
        /// Get the schema based on filter text
        /// </summary>
        /// <param name="dbConnection"></param>
        /// <param name="extension"></param>
        /// <param name="filterText"></param>
        /// <returns></returns>
        private DataTable GetFilteredTable(NpgsqlConnection dbConnection, PostgreSQLData extension, string filterText)
        {
            // The TableFilter custom property narrows search results the same way it narrows
            // GetTableSchema, on top of the search text.
            var tableFilterText = ExtensionUtil.GetCustomProperty("TableFilter", extension.ConnectionProperties);
            var searchContent = filterText?.ToLower() ?? string.Empty;
            var dbParams = new Dictionary<string, string>()
            {
                ["@searchContent"] = searchContent
            };
            // GetFilterQuery adds its @tableFilterN parameters to the same dictionary as
            // @searchContent, so one GetTable call binds them all.
            var tableFilter = string.IsNullOrEmpty(tableFilterText) ? string.Empty : " AND (" + this.GetFilterQuery("LOWER(Table_Name)", tableFilterText.ToLower(), dbParams) + ")";
            // A table matches when its name contains the search text and its schema name does not,
            // both compared in lower case.
            var condition = " LOWER(Table_Schema) NOT LIKE '%' || @searchContent || '%'" +
                  " AND LOWER(Table_Name) LIKE '%' || @searchContent || '%' " + tableFilter;

			// Redshift: external tables (Redshift Spectrum) use svv_tables with table_type 'EXTERNAL TABLE'
			string query = IsRedShiftConnector(extension) ? "SELECT table_schema AS Table_Schema, table_name AS Table_Name FROM SVV_TABLES WHERE table_type IN ('BASE TABLE','EXTERNAL TABLE')" : "SELECT TABLE_SCHEMA AS Table_Schema, TABLE_NAME AS Table_Name FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'BASE TABLE'";
			// The condition text begins with a space, and the base query already has a WHERE, so
			// it is joined with AND before the sort.
			query = query + " AND " + condition + " ORDER BY Table_Name ASC;";
            return extension.GetTable(dbConnection, query, dbParams);
        }

        /// <summary>
        /// Get the schema based on filter text
        /// </summary>
        /// <param name="dbConnection"></param>
        /// <param name="extension"></param>
        /// <param name="filterText"></param>
        /// <returns></returns>
        private DataTable GetFilteredView(NpgsqlConnection dbConnection, PostgreSQLData extension, string filterText)
        {
            // A null filter text becomes an empty search string, which matches every view name but
            // excludes every schema, so no rows come back.
            var searchContent = filterText?.ToLower() ?? string.Empty;
            var dbParams = new Dictionary<string, string>()
            {
                ["@searchContent"] = searchContent
            };

            // Uses the same rule as for tables: the view name must contain the search text and its
            // schema name must not.
            var selectQuery = " SELECT"
                  + " TABLE_SCHEMA AS Table_Schema,"
                  + " TABLE_NAME AS Table_Name,"
                  + " 'VIEW' AS Table_Type "
                  + " FROM INFORMATION_SCHEMA.TABLES"
                  + " WHERE TABLE_TYPE = 'VIEW'"
                  + " AND LOWER(Table_Schema) NOT LIKE '%' || @searchContent || '%'"
                  + " AND LOWER(Table_Name) LIKE '%' || @searchContent || '%'";

			// Redshift does not have pg_matviews; skip materialized views for Redshift
			string viewSearch = IsRedShiftConnector(extension) ? string.Empty : " UNION ALL SELECT schemaname AS Table_Schema, matviewname AS Table_Name, 'M_VIEW' AS Table_Type FROM pg_matviews WHERE LOWER(schemaname) NOT LIKE '%' || @searchContent || '%' AND LOWER(matviewname) LIKE '%' || @searchContent || '%'";
			// The materialized-view branch applies the same two LIKE tests to schemaname and
			// matviewname, and the ORDER BY then sorts the combined rows.
			selectQuery = selectQuery + viewSearch;
			selectQuery = selectQuery + " ORDER BY Table_Name ASC;";

			return extension.GetTable(dbConnection, selectQuery, dbParams);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Npgsql;
using NpgsqlTypes;
using BoldReports.RDL.DOM;
using BoldReports.Web;
using System.Reflection;

namespace BoldReports.Data.PostgreSQL
{
    /// <summary>
    /// This class acts as data extension to communicate with PostgreSQL data source
    /// </summary>
    [ExtensionConfig(Name = "PostgreSQL", Visibility = true)]
    [ExtensionConfig(Name = "GoogleCloudSQL_PostgreSQL", Visibility = true)]
    [ExtensionConfig(Name = "AmazonRedshift", Visibility = true)]
    [ExtensionConfig(Name = "AmazonAurora_PostgreSQL", Visibility = true)]
    [ExtensionConfig(Name = "AmazonRDS_PostgreSQL", Visibility = true)]
    [ExtensionConfig(Name = "AmazonRDS_AmazonAuroraPostgreSQL", Visibility = true)]
    public class PostgreSQLData : IDataExtension
    {
        #region Public Properties
        /// <summary>
        /// Gets or sets the value indicating whether the query designer is in design mode
        /// </summary>
        public bool IsDesignerMode { get; set; }

        /// <summary>
        /// Gets or sets PostgreSQL helper class instance
        /// </summary>
        public PostgreSQLSchema SchemaHelper { get; set; }

        /// <summary>
        /// Gets or sets PostgreSQL Query builder helper class instance
        /// </summary>
        public PostgreSQLQueryBuilder QueryBuilderHelper { get; set; }

        public QueryBuilderModel QueryBuilderModel { get; set; }

        private Dictionary<string, object> _customProperties;
        /// <summary>
        /// Gets or sets the custom style properties
        /// </summary>
        public Dictionary<string, object> CustomProperties
        {
            get
            {
                return _customProperties;
            }
            set
            {
                // A null assignment is ignored, so the dictionary is never replaced by null after
                // construction.
                if (value != null)
                {
                    _customProperties = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the connection properties requried to connect and get data from the PostgreSQL datasource
        /// </summary>
        public ConnectionProperties ConnectionProperties { get; set; }
        /// <summary>
        /// Gets or sets user defined properties for the PostgreSQL data processing
        /// </summary>
        public Command Command { get; set; }
        /// <summary>
        /// Gets or sets the datasource
        /// </summary>
        public DataSource DataSource { get; set; }
        /// <summary>
        /// Gets or sets the dataset
        /// </summary>
        public BoldReports.RDL.DOM.DataSet DataSet { get; set; }

        /// <summary>
        /// Gets or sets the web extension helper
        /// </summary>
        public ExtensionHelper Helper { get; set; }

        public event ParseExpressionEventHandler ParseExpression;

        public event EvaluateExpressionEventHandler EvaluateExpression;
        #endregion

        #region Public methods
        /// <summary>
        /// Constructs new instance for PostgreSQL data extension 
        /// </summary>
        public PostgreSQLData()
        {
            // These defaults turn on every designer feature; GetDesignerState reads them back with
            // "true" as the fallback too.
            this.CustomProperties = new Dictionary<string, object>();
            this.CustomProperties.Add("QueryDesignerEnabled", "true");
            this.CustomProperties.Add("QueryFilterEnabled", "true");
            this.CustomProperties.Add("QueryExpressionEnabled", "true");
            this.CustomProperties.Add("QueryJoinerEnabled", "true");
            this.CustomProperties.Add("QueryColumnEdit", "true");
            this.CustomProperties.Add("QueryParameterEnabled", "true");
            this.SchemaHelper = new PostgreSQLSchema();
            this.QueryBuilderHelper = new PostgreSQLQueryBuilder();           
        }

        /// <summary>
        /// Builds the data source connection string
        /// </summary>
        /// <returns>Returns the built connection string</returns>
        public string GetConnectionString(SSHConnection sshConnection = null)
        {
            string connectionString = this.ConnectionProperties.ConnectionString;

            // Removes the trailing ";" from connection string
            if (connectionString.EndsWith(";"))
            {
                // A trailing semicolon is removed so the appended "; User ID=" does not produce an
                // empty key-value pair.
                connectionString = connectionString.TrimEnd(';');
            }

            // Credentials are appended when either the user name or the password is set, so an
            // empty user name can still be sent with a password.
            if (!string.IsNullOrEmpty(this.ConnectionProperties.UserName) || !string.IsNullOrEmpty(this.ConnectionProperties.Password))
            {
                connectionString = connectionString + "; User ID=" + this.ConnectionProperties.UserName + "; Password=" + this.ConnectionProperties.Password;
            }

            // The host and port are rewritten only when the tunnel is connected and has a
            // forwarded port; otherwise the connection string goes to the server directly.
            if (sshConnection != null && sshConnection.IsConnected && sshConnection.SshForwardedPort != 0)
            {
                NpgsqlConnectionStringBuilder connectionStringBuilder = new NpgsqlConnectionStringBuilder(connectionString);
                connectionStringBuilder.Host = sshConnection.Localhost;
                connectionStringBuilder.Port = (int)sshConnection.SshForwardedPort;
                connectionString = connectionStringBuilder.ConnectionString;
            }

            return connectionString;
        }

        /// <summary>
        /// Gets the server name and port number from connection string
        /// </summary>
        /// <param name="connectionString">The connection string to gather server information</param>
        /// <returns>Returns server name and port number in tuple</returns>
        public Tuple<string, string> GetHostDetails(string connectionString)
        {
            NpgsqlConnectionStringBuilder npgSqlConnectionStringBuilder = new NpgsqlConnectionStringBuilder(connectionString);
            // Port 5432 is used when the connection string sets no port (Port is 0).
            string port = NpgsqlConnection.DefaultPort.ToString();
            string server = npgSqlConnectionStringBuilder.Host;
            if (npgSqlConnectionStringBuilder.Port != 0)
            {
                port = npgSqlConnectionStringBuilder.Port.ToString();
            }

            return new Tuple<string, string>(server, port);
        }

        /// <summary>
        /// Adds the limit clause to the PostgreSQL query if not already present
        /// </summary>
        /// <param name="query">The PostgreSQL query to which the limit clause should be added</param>
        /// <param name="limit">The value of the limit clause</param>
        /// <returns>Returns the PostgreSQL query with the limit clause added</returns>
        public static Tuple<string, bool> AddLimitClause(string query, int limit)
        {
            // The pattern matches "LIMIT n" anywhere in the text, including inside subqueries or
            // string literals; such a query is left as written.
            Regex regex = new Regex(@"(LIMIT\s+\d+)", RegexOptions.IgnoreCase);

            // The flag is false when the query already has a limit, so the caller runs it as
            // written and caps the rows while reading.
            bool isLimit = false;
            if (regex.IsMatch(query))
            {
                isLimit = false;
            }
            else
            {
                // Trailing semicolons are stripped first so the appended LIMIT stays part of the
                // same statement; "SELECT * FROM t;" with limit 11 becomes "SELECT * FROM t LIMIT
                // 11".
                query = $"{query.TrimEnd(';')} LIMIT {limit}";
                isLimit = true;
            }
            
            return Tuple.Create(query, isLimit);
        }


        /// <summary>
        /// Executes a query with the given connection and returns the result in a data table
        /// </summary>
        /// <param name="dbConnection">The database connection</param>
        /// <param name="query">The select query</param>
        /// <returns>Returns the resulted data table</returns>
        public DataTable GetTable(
            NpgsqlConnection dbConnection,
            string query,
            Dictionary<string, string> localParameters = null)
        {
            using (NpgsqlCommand command = new NpgsqlCommand(query, dbConnection))
            {
                DataTable table = new DataTable();

                try
                {
                    dbConnection.Open();
                    command.CommandType = (this.Command.CommandType == CommandType.StoredProcedure) ? System.Data.CommandType.StoredProcedure : System.Data.CommandType.Text;

                    this.UpdateParameters(command, localParameters);

                    int fetchLimit = GetFetchLimit();
                    // 30 seconds is the default command timeout, so the configured timeout
                    // replaces only the default, never a value already changed on the command.
                    if (command.CommandTimeout == 30)
                    {
                        command.CommandTimeout = this.Command.Timeout;
                    }

                    // Check command text and add limit
                    if (command.CommandType != System.Data.CommandType.StoredProcedure)
                    {
                        string originalCommandText = command.CommandText;
                        if (fetchLimit > 0)
                        {
                            // The limit is applied in SQL first so the server returns at most
                            // fetchLimit rows; the plain read below is the fallback when the
                            // rewritten query fails.
                            var result = AddLimitClause(command.CommandText, fetchLimit);
                            if (result.Item2)
                            {
                                command.CommandText = result.Item1;
                                try
                                {
                                    using (NpgsqlDataReader limitedDataReader = command.ExecuteReader(CommandBehavior.Default))
                                    {
                                        table.Load(limitedDataReader);
                                    }
                                    return table;
                                }
                                catch (NpgsqlException ex)
                                {
                                    PostgreSQLLogHandler.LogError(Helper?.Logger, ex.Message, ex, System.Reflection.MethodBase.GetCurrentMethod(), ErrorType.Report);
                                    // After a server error from the limited query, the original
                                    // text is restored and the query runs again below, where rows
                                    // are capped while reading instead.
                                    command.CommandText = originalCommandText;
                                }
                            }
                        }
                    }

                    using (NpgsqlDataReader npgSqlDataReader = command.ExecuteReader(CommandBehavior.Default))
                    {
                        DataTable dt = new DataTable();
                        int rows = 0;
                        // Column names go through GetUniqueName because a DataTable rejects
                        // duplicate names, which joins or repeated expressions can produce.
                        dt.Columns.AddRange(this.GetColumnNames(npgSqlDataReader));
                        while (npgSqlDataReader.Read())
                        {
                            // If fetchLimit is greater than 0 and the number of rows fetched is equal to fetchLimit, stop fetching
                            if (fetchLimit > 0 && rows == fetchLimit)
                            {
                                break;
                            }

                            DataRow dr = dt.NewRow();
                            for (int fieldCount = 0; fieldCount < npgSqlDataReader.FieldCount; fieldCount++)
                            {
                                dr[fieldCount] = npgSqlDataReader[fieldCount];
                            }

                            dt.Rows.Add(dr);
                            rows++;
                        }
                        return dt;
                    }
                }
                catch (Exception ex)
                {
                    PostgreSQLLogHandler.LogError(Helper?.Logger, ex.Message, ex, System.Reflection.MethodBase.GetCurrentMethod(), ErrorType.Report);
                    // Rethrowing with "throw ex" resets the stack trace to this method; the error
                    // is logged first with the original exception.
                    throw ex;
                }
                finally
                {
                    // The connection is closed whether the read succeeds, fails or returns early,
                    // since GetTable opens it itself and callers pass it in unopened.
                    if (dbConnection != null)
                    {
                        dbConnection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Gets all the distinct column names in arrays from Npgsql data reader
        /// </summary>
        /// <param name="npgSqlDataReader">Data reader using which the schema details are updated in data columns</param>
        /// <returns>Column details in data column</returns>
        private DataColumn[] GetColumnNames(NpgsqlDataReader npgSqlDataReader)
        {
            var dataColumns = new DataColumn[npgSqlDataReader.FieldCount];
            for (var i = 0; i < npgSqlDataReader.FieldCount; i++)
            {
                var uniqueColumnName = this.GetUniqueName(npgSqlDataReader.GetName(i), dataColumns);
                dataColumns[i] = new DataColumn(uniqueColumnName, npgSqlDataReader.GetFieldType(i));
            }

            return dataColumns;
        }

        /// <summary>
        /// Checking whether the column names is already defined in the data column else add index value to the end of the name
        /// </summary>
        /// <param name="columnName">Column name to validate</param>
        /// <param name="dataColumns">Data column array with column details</param>
        /// <returns>Returns the unique column name</returns>
        private string GetUniqueName(string columnName, DataColumn[] dataColumns)
        {
            var uniqueColumnName = columnName;
            var index = 1;
            while (dataColumns.Where(t => t != null && t.ColumnName == uniqueColumnName).Any())
            {
                uniqueColumnName = columnName + index;
                index++;
            }

            return uniqueColumnName;
        }

        /// <summary>
        /// Updates the parameters to npgSqlCommand
        /// </summary>
        /// <param name="command">npgSqlCommand to update parameters</param>
        private void UpdateParameters(NpgsqlCommand command, Dictionary<string, string> localParameters = null)
        {
            if (localParameters == null)
            {
                if (this.Command.Parameters != null && this.Command.Parameters.Count > 0)
                {
                    foreach (var para in this.Command.Parameters)
                    {
                        // A name is prefixed with "@" only when it lacks one; a null name becomes
                        // "@".
                        var parameterName = para.Name?.StartsWith("@") ?? false ? para.Name : "@" + para.Name;
                        // A value that is the literal text "NULL" skips type conversion and is
                        // passed on as a database null.
                        var paramValue = para.Value?.ToString() == "NULL" ? DBNull.Value : para.DataType != null && para.Value != null ?
                                                                     PostgreSQLHelper.converDataType(para.DataType, para.Value) : para.Value;
                        if (paramValue == null || paramValue is DBNull)
                        {
                            NpgsqlParameter nullParameter = command.Parameters.AddWithValue(parameterName, DBNull.Value);
                            // The null takes the type the parameter names (System.Boolean gives
                            // Boolean), so the server knows it where the query alone does not.
                            if (Enum.TryParse(para.DataType?.Replace("System.", string.Empty), out DbType dbType)) nullParameter.DbType = dbType;
                        }
                        else if (paramValue is Guid)
                        {
                            command.Parameters.Add(parameterName, NpgsqlDbType.Uuid).Value = paramValue;
                        }
                        else if (paramValue is string stringValue && Guid.TryParse(stringValue, out Guid parsedGuidValue))
                        {
                            command.Parameters.Add(parameterName, NpgsqlDbType.Uuid).Value = parsedGuidValue;
                        }
                        else
                        {
                            command.Parameters.AddWithValue(parameterName, paramValue);
                        }
                    }
                }
            }
            else
            {
                foreach (KeyValuePair<string, string> localParam in localParameters)
                {
                    string parameterName = localParam.Key?.StartsWith("@") ?? false ? localParam.Key : "@" + localParam.Key;
                    string paramValue = localParam.Value;
                    // Local parameters treat "NULL" in any case as a database null, unlike the
                    // command parameters above, which compare case-sensitively.
                    if (paramValue == null || paramValue.Equals("NULL", StringComparison.OrdinalIgnoreCase))
                    {
                        command.Parameters.AddWithValue(parameterName, DBNull.Value);
                    }
                    else if (Guid.TryParse(paramValue, out Guid guidValue))
                    {
                        command.Parameters.Add(parameterName, NpgsqlDbType.Uuid).Value = guidValue;
                    }
                    else
                    {
                        command.Parameters.AddWithValue(parameterName, paramValue);
                    }
                }
            }
        }

        /// <summary>
        /// Test the data connection with the formed connection string in the PostgreSQL connection
        /// </summary>
        /// <param name="error">The error message if the connection fails</param>
        /// <returns>Returns true or false whether the connection can be established or not</returns>
        public bool TestConnection(out string error)
        {
            NpgsqlConnection npgSqlConnection = null;

            try
            {
                // The tunnel is created before the connection string is built, so
                // GetConnectionString can point the host and port at the forwarded local endpoint.
                using (SSHConnection sshConnection = new SSHConnection(ConnectionProperties.SSHConnectionSettings, GetHostDetails(ConnectionProperties.ConnectionString)))
                {
                    using (npgSqlConnection = new NpgsqlConnection(GetConnectionString(sshConnection)))
                    {
                        npgSqlConnection.Open();
                        error = string.Empty;
                        return true;
                    }
                }
            }
            catch (Exception exception)
            {
                error = exception.Message;
                PostgreSQLLogHandler.LogError(Helper?.Logger, exception.Message, exception, System.Reflection.MethodBase.GetCurrentMethod(), ErrorType.Report);
            }
            finally
            {
                if (npgSqlConnection != null)
                {
                    npgSqlConnection.Close();
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the list of database names from the data source using the formed PostgreSQL connection string
        /// </summary>
        /// <param name="error">The error message if the retrieval fails</param>
        /// <returns>Returns the database names in DataTable</returns>
        public DataTable GetDatabases(out string error)
        {
            try
            {
                using (SSHConnection sshConnection = new SSHConnection(ConnectionProperties.SSHConnectionSettings, GetHostDetails(ConnectionProperties.ConnectionString)))
                {
                    using (NpgsqlConnection npgSqlConnection = new NpgsqlConnection(GetConnectionString(sshConnection)))
                    {
                        error = string.Empty;
                        return this.GetTable(npgSqlConnection, "SELECT datname as \"DataBase\" FROM pg_database WHERE datistemplate = false");
                    }
                }
            }
            catch (Exception exception)
            {
                error = exception.Message;
                PostgreSQLLogHandler.LogError(Helper?.Logger, exception.Message, exception, System.Reflection.MethodBase.GetCurrentMethod(), ErrorType.Report);
            }

            return null;
        }

        /// <summary>
        /// Gets the database schema using the formed PostgreSQL connection string
        /// </summary>
        /// <param name="SchemaDataInfo">The schemaDataInfo contains the encrypted unique path of the requested schema and way to query a database schema info</param>
        /// <param name="error">The error message if the retrieval fails</param>
        /// <returns>Returns the database schema in SchemaData</returns>
        public SchemaData GetDataSourceSchema(SchemaDataInfo SchemaDataInfo, out string error)
        {
            try
            {
                error = string.Empty;
                if (SchemaDataInfo != null)
                {
                    if (SchemaDataInfo.QueryingType == SchemaTypes.SearchResult)
                        return this.SchemaHelper.GetFilteredSchema(SchemaDataInfo.SchemaData, this);
                    if (SchemaDataInfo.QueryingType != SchemaTypes.GetSchemaList)
                        return this.SchemaHelper.GetLazySchema(SchemaDataInfo.QueryingType, SchemaDataInfo.SchemaData, this);
                }
                return this.SchemaHelper.GetSchemaList(this);
            }
            catch (Exception exception)
            {
                error = exception.Message;
                PostgreSQLLogHandler.LogError(Helper?.Logger, exception.Message, exception, System.Reflection.MethodBase.GetCurrentMethod(), ErrorType.Report);
            }

            return null;
        }

        /// <summary>
        /// To get schema information for specific table upto second level eg) if you want to get schema information for fields, procedures function to that specific table and columns for the procedures and functions also
        /// </summary>
        /// <param name="schemaDataList">The list of schemaData contains that encrypted unique path of the requested schema and way to query a database schema info</param>
        /// <param name="error">The error message if the retrieval fails</param>
        /// <returns>returns a SchemaData Columns with UniquePath as Key and List<DbTableColumn> as Value</returns>
        public Dictionary<string, SchemaData> GetTableColumns(List<SchemaDataInfo> schemaDataList, out string error)
        {
            try
            {
                error = string.Empty;
                Dictionary<string, SchemaData> schemaDataColumns = new Dictionary<string, SchemaData>();
                for (int tableCount = 0; schemaDataList != null && tableCount < schemaDataList.Count; tableCount++)
                {
                    SchemaDataInfo queryingInfo = schemaDataList[tableCount];
                    // Entries without a RootSchema value are skipped, and entries without a
                    // UniquePath are skipped too.
                    if (queryingInfo != null && queryingInfo.SchemaData.ContainsKey("RootSchema") && queryingInfo.SchemaData["RootSchema"] != null)
                    {
                        Dictionary<string, string> schemaKeys = queryingInfo.SchemaData;
                        string uniquePath = string.Empty;
                        if (schemaKeys.ContainsKey("UniquePath") && schemaKeys["UniquePath"] != null)
                        {
                            uniquePath = schemaKeys["UniquePath"];
                            // Dictionary.Add throws on a repeated unique path; the catch then
                            // returns null for the whole request.
                            schemaDataColumns.Add(uniquePath, this.SchemaHelper.GetLazySchema(queryingInfo.QueryingType, queryingInfo.SchemaData, this));
                        }
                    }
                }
                return schemaDataColumns;
            }
            catch (Exception exception)
            {
                error = exception.Message;
                PostgreSQLLogHandler.LogError(this.Helper?.Logger, exception.Message, exception, System.Reflection.MethodBase.GetCurrentMethod(), ErrorType.Report);
            }

            return null;
        }

        /// <summary>
        /// To get the PostgreSQL query built from the query builder model from query designer
        /// </summary>
        /// <param name="designInfo">The query builder design information required to build the data query</param>
        /// <param name="error">The error message if the commandText retrieval fails</param>
        /// <returns>Returns the built commandText</returns>
        public string GetCommandText(QueryBuilderDesignInfo designInfo, out string error)
        {
            try
            {
                error = string.Empty;
                return this.QueryBuilderHelper.BuildQuery(designInfo, this.Command);
            }
            catch (Exception exception)
            {
                error = exception.Message;
                PostgreSQLLogHandler.LogError(Helper?.Logger, exception.Message, exception, System.Reflection.MethodBase.GetCurrentMethod(), ErrorType.Report);
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets the relation between the selected tables
        /// </summary>
        /// <param name="tableNames">Tables to find the relation</param>
        /// <param name="error">The error message if the table relation retrieval fails</param>
        /// <returns>Returns the relation between the list of tables in join query builder</returns>
        public List<Joiner> ValidateAutoJoin(List<string> tableNames, out string error)
        {
            List<Joiner> joiners = new List<Joiner>();
            try
            {
                error = string.Empty;
                // One joiner per pair of given tables that a foreign key relates, from the
                // referencing table to the referenced one.
                using (SSHConnection sshConnection = new SSHConnection(ConnectionProperties.SSHConnectionSettings, GetHostDetails(ConnectionProperties.ConnectionString)))
                {
                    using (NpgsqlConnection npgSqlConnection = new NpgsqlConnection(GetConnectionString(sshConnection)))
                    {
                        foreach (DataRow row in this.SchemaHelper.GetForeignKeySchema(npgSqlConnection, string.Empty, string.Empty, this).Rows)
                        {
                            string leftTable = row["Table_Name"].ToString();
                            string rightTable = row["Table_Rname"].ToString();
                            if (tableNames.Contains(leftTable) && tableNames.Contains(rightTable) && !joiners.Any(joiner => joiner.LeftTable == leftTable && joiner.RightTable == rightTable))
                            {
                                joiners.Add(new Joiner { LeftTable = leftTable, RightTable = rightTable });
                            }
                        }
                    }
                }

                return joiners;
            }
            catch (Exception exception)
            {
                error = exception.Message;
                PostgreSQLLogHandler.LogError(Helper?.Logger, exception.Message, exception, System.Reflection.MethodBase.GetCurrentMethod(), ErrorType.Report);
            }

            return joiners;
        }

        /// <summary>
        /// Validates the relation between the tables for removing tables in the query designer
        /// </summary>
        /// <param name="Joins">Joiner List to validate the table relation</param>
        /// <param name="error">The error message if the retrieval fails</param>
        /// <returns>Returns the left-out table relation</returns>
        public List<Joiner> ValidateTableRelations(List<Joiner> Joins, out string error)
        {
            List<Joiner> leftOutJoins = new List<Joiner>();
            try
            {
                error = string.Empty;
                // With fewer than two joins the result is empty, because a single join has nothing
                // to connect to.
                if (Joins != null && Joins.Count > 1)
                {
                    // A join is returned when it shares no table with any other join, that is,
                    // when it is isolated from the rest.
                    for (int joinCount = Joins.Count - 1; joinCount >= 0; joinCount--)
                    {
                        bool isConnected = false;
                        for (int counter = 0; counter < Joins.Count; counter++)
                        {
                            if (joinCount != counter)
                            {
                                if (Joins[joinCount].LeftTable == Joins[counter].LeftTable ||
                                   Joins[joinCount].LeftTable == Joins[counter].RightTable ||
                                   Joins[joinCount].RightTable == Joins[counter].LeftTable ||
                                   Joins[joinCount].RightTable == Joins[counter].RightTable)
                                {
                                    isConnected = true;
                                    break;
                                }
                            }
                        }
                        if (!isConnected)
                        {
                            leftOutJoins.Add(Joins[joinCount]);
                        }
                    }
                }
                return leftOutJoins;
            }
            catch (Exception exception)
            {
                error = exception.Message;
                PostgreSQLLogHandler.LogError(Helper?.Logger, exception.Message, exception, System.Reflection.MethodBase.GetCurrentMethod(), ErrorType.Report);
            }

            return leftOutJoins;
        }

        /// <summary>
        /// Removes the table from the query builder
        /// </summary>
        /// <param name="joinerInfo">The details about the table to be removed from query builder</param>
        /// <param name="error">The error message if the retrieval fails</param>
        /// <returns>Returns the list of dependent tables of the removed table and list of joiners</returns>
        public RemoveTableData RemoveQueryTable(QueryJoinerInfo joinerInfo, out string error)
        {
            RemoveTableData removeTableData = new RemoveTableData();
            try
            {
                error = string.Empty;
                List<string> tableNames = joinerInfo.TableNames;
                string removingTable = joinerInfo.TableName;
                List<Joiner> joinList = joinerInfo.Joins;
                List<string> independentTables = new List<string>();
                // First the joins that do not touch the removed table are collected; tables still
                // named in them stay connected.
                List<Joiner> dependentJoiners = this.DeleteTableNodes(joinList, removingTable, false);
                for (int Count = 0; Count < tableNames.Count; Count++)
                {
                    string tableName = tableNames[Count];
                    //To check if the table exists in dependent table
                    bool isMatch = removingTable == tableName;
                    for (int matchCount = 0; matchCount < dependentJoiners.Count; matchCount++)
                    {
                        if (dependentJoiners[matchCount].LeftTable == tableName ||
                            dependentJoiners[matchCount].RightTable == tableName)
                        {
                            isMatch = true;
                            break;
                        }
                    }
                    //Include the independent table to independentTables
                    if (!isMatch)
                    {
                        //If no joiners are left then the last table is not included
                        if (Count == tableNames.Count - 1 && dependentJoiners.Count == 0)
                        {
                            continue;
                        }
                        independentTables.Add(tableName);
                    }
                }
                if (independentTables != null && dependentJoiners != null)
                {
                    removeTableData.DependentTables = independentTables;
                    removeTableData.Joins = dependentJoiners;
                }
                return removeTableData;
            }
            catch (Exception exception)
            {
                error = exception.Message;
                PostgreSQLLogHandler.LogError(Helper?.Logger, exception.Message, exception, System.Reflection.MethodBase.GetCurrentMethod(), ErrorType.Report);
            }

            return removeTableData;
        }

        /// <summary>
        /// Gets the list of left-out table relations dependent on the removed table in query designer
        /// </summary>
        /// <param name="joinerList">List of joiners to be validated</param>
        /// <param name="tableName">The removed table</param>
        /// <param name="isDependent">Whether the removed tables exists in the joiners</param>
        /// <returns>Returns the joiners that do not refer to the removed table</returns>
        private List<Joiner> DeleteTableNodes(List<Joiner> joinerList, string tableName, bool isDependent)
        {
            // Joins touching the removed table are dropped and their other tables collected; the
            // remaining joins are returned.
            List<string> tables = new List<string>();
            List<Joiner> validJoinerList = new List<Joiner>();
            for (int Count = 0; Count < joinerList.Count; Count++)
            {
                if (joinerList[Count].LeftTable == tableName)
                {
                    tables.Add(joinerList[Count].RightTable);
                }
                else if (joinerList[Count].RightTable == tableName)
                {
                    tables.Add(joinerList[Count].LeftTable);
                }
                else
                {
                    validJoinerList.Add(joinerList[Count]);
                }
            }
            // With several neighbours, only those that GetRelationTables keeps are walked further,
            // and only on the first, non-dependent call.
            if (!isDependent && validJoinerList.Count != 0 && tables.Count > 1)
            {
                tables = this.GetRelationTables(validJoinerList, tables);
            }
            for (int tableCount = 0; tableCount < tables.Count; tableCount++)
            {
                // The result of the recursive call is discarded, so the walk does not change the
                // returned list.
                this.DeleteTableNodes(validJoinerList, tables[tableCount], true);
            }
            return validJoinerList;
        }

        /// <summary>
        /// Gets the removed table settings from query designer using the joiners and tables list
        /// </summary>
        /// <param name="joinerList">The joiner list to get the relation</param>
        /// <param name="tableNames">The tables list to get the relation</param>
        /// <returns>Returns the tables list after modifying the relation between tables</returns>
        private List<string> GetRelationTables(List<Joiner> joinerList, List<string> tableNames)
        {
            for (int tableCount = 0; tableCount < tableNames.Count; tableCount++)
            {
                List<string> leftoutTable = new List<string>();
                for (int innerCount = 0; innerCount < tableNames.Count; innerCount++)
                {
                    if (tableNames[innerCount] != tableNames[tableCount])
                    {
                        leftoutTable.Add(tableNames[innerCount]);
                    }
                }
                for (int joinCount = 0; joinCount < joinerList.Count; joinCount++)
                {
                    // The first table with a join to a table outside the candidate list decides
                    // the result: every other candidate is returned.
                    if ((joinerList[joinCount].LeftTable == tableNames[tableCount] && leftoutTable.IndexOf(joinerList[joinCount].RightTable) == -1)
                        || (joinerList[joinCount].RightTable == tableNames[tableCount] && leftoutTable.IndexOf(joinerList[joinCount].LeftTable) == -1))
                    {
                        return leftoutTable;
                    }
                }
            }
            // If no table matches, the first candidate is dropped; the caller ensures at least two
            // candidates, so the range is valid.
            return tableNames.GetRange(1, tableNames.Count - 1);
        }

        /// <summary>
        /// Gets the limit row value from custominsed property
        /// </summary>
        /// <returns>Retuens the limit value</returns>
        private int GetFetchLimit()
        {
            // -1 means no limit; GetTable applies a limit only when the value is greater than
            // zero.
            int value = -1;
            if (this.CustomProperties != null && this.CustomProperties.Count > 0)
            {
                string fetchValue = this.CustomProperties.ContainsKey("FetchLimit") && this.CustomProperties["FetchLimit"] != null ? this.CustomProperties["FetchLimit"].ToString() : string.Empty;
                // A value that does not parse leaves value at 0 from TryParse, and 0 also means no
                // limit in GetTable.
                if (!string.IsNullOrEmpty(fetchValue) && int.TryParse(fetchValue, out value))
                    return value + 1;
            }
            return value;
        }

        /// <summary>
        /// Gets the state of the designer settings
        /// </summary>
        /// <param name="errorMessage">The error message if get designer state fails</param>
        /// <returns>Returns the state of the designer settings</returns>
        public object GetDesignerState(out string errorMessage)
        {
            errorMessage = string.Empty;
            try
            {
                var customProperties = this.CustomProperties;

                bool isQueryDesignerEnabled;
                // A value that does not parse as a boolean leaves the flag false.
                bool.TryParse(ExtensionUtil.GetDesignStateProperty(customProperties, "QueryDesignerEnabled", "true"), out isQueryDesignerEnabled);
                bool isQueryFilterEnabled;
                bool.TryParse(ExtensionUtil.GetDesignStateProperty(customProperties, "QueryFilterEnabled", "true"), out isQueryFilterEnabled);
                bool isQueryExpressionEnabled;
                bool.TryParse(ExtensionUtil.GetDesignStateProperty(customProperties, "QueryExpressionEnabled", "true"), out isQueryExpressionEnabled);
                bool isQueryJoinerEnabled;
                bool.TryParse(ExtensionUtil.GetDesignStateProperty(customProperties, "QueryJoinerEnabled", "true"), out isQueryJoinerEnabled);
                bool isQueryColumnEditEnabled;
                bool.TryParse(ExtensionUtil.GetDesignStateProperty(customProperties, "QueryColumnEdit", "true"), out isQueryColumnEditEnabled);
                bool isQueryParameterEnabled;
                bool.TryParse(ExtensionUtil.GetDesignStateProperty(customProperties, "QueryParameterEnabled", "true"), out isQueryParameterEnabled);
                string queryJoiners = ExtensionUtil.GetDesignStateProperty(customProperties, "QueryJoiners", string.Empty);
                string queryAggregations = ExtensionUtil.GetDesignStateProperty(customProperties, "QueryAggregations", string.Empty);
                return new
                {
                    designerEnabled = isQueryDesignerEnabled,
                    queryFilter = isQueryFilterEnabled,
                    queryJoiner = isQueryJoinerEnabled,
                    queryExpression = isQueryExpressionEnabled,
                    queryMembers = isQueryColumnEditEnabled,
                    queryJoiners = queryJoiners,
                    queryAggregations = queryAggregations,
                    queryParameters = isQueryParameterEnabled,
                };
            }
            catch (Exception exception)
            {
                errorMessage = exception.Message;
                PostgreSQLLogHandler.LogError(Helper?.Logger, exception.Message, exception, System.Reflection.MethodBase.GetCurrentMethod(), ErrorType.Report);
            }

            return null;
        }

        /// <summary>
        /// Gets the data table of given dataSet with the vendor based prefix
        /// </summary>
        /// <param name="error">The error message if the retrieval fails</param>
        /// <returns>Returns the DataTable as retrieved data result</returns>
        public object GetDataOnDemand(out string error, long batchStartRowNumber = 0, long maxRowsPerBatch = 0)
        {
            error = string.Empty;
            try
            {
                using (SSHConnection sshConnection = new SSHConnection(ConnectionProperties.SSHConnectionSettings, GetHostDetails(ConnectionProperties.ConnectionString)))
                {
                    using (NpgsqlConnection npgSqlConnection = new NpgsqlConnection(GetConnectionString(sshConnection)))
                    {
                        // The connection is opened here because GetTableOnDemand runs the command
                        // without opening it.
                        npgSqlConnection.Open();
                        return GetTableOnDemand(npgSqlConnection, this.Command.Text, batchStartRowNumber, maxRowsPerBatch);
                    }
                }
            }
            catch (Exception exception)
            {
                error = exception.Message;
                PostgreSQLLogHandler.LogError(Helper?.Logger, exception.Message, exception, System.Reflection.MethodBase.GetCurrentMethod(), ErrorType.Report);
            }

            return null;
        }

        private DataTable GetTableOnDemand(NpgsqlConnection dbConnection, string query, long batchStartRowNumber = 0, long maxRowsPerBatch = 0)
        {
            DataTable table = new DataTable();

            // A batch size from the caller takes precedence; otherwise the DataFetchLimitPerBatch
            // property is used, defaulting to 100.
            long rowLimitPerBatch = maxRowsPerBatch > 0 ? maxRowsPerBatch : GetDataFetchLimitPerBatch();

            try
            {
                string updatedQuery = AddRowNumberClause(query, batchStartRowNumber, rowLimitPerBatch);
                using (NpgsqlCommand command = new NpgsqlCommand(updatedQuery, dbConnection))
                {
                    command.CommandType = (Command.CommandType == CommandType.StoredProcedure) ? System.Data.CommandType.StoredProcedure : System.Data.CommandType.Text;

                    // Only the command's own parameters are bound here, never local parameters.
                    UpdateParameters(command);

                    using (NpgsqlDataReader npgSqlDataReader = command.ExecuteReader(CommandBehavior.Default))
                    {
                        table.Load(npgSqlDataReader);
                    }

                    return table;
                }
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception, so the server-side error
                // stays available to the caller.
                throw new InvalidOperationException($"Error retrieving data on demand: {ex.Message}", ex);
            }
        }

        private string AddRowNumberClause(string query, long batchStartRowNumber, long batchLimit)
        {
            // Empty or whitespace queries are returned unchanged, with null turned into an empty
            // string.
            if (string.IsNullOrWhiteSpace(query)) return query ?? string.Empty;

            try
            {
                // Every "FetchLimit" token in the query is replaced, so a column or text
                // containing that word is rewritten too; with start 200 and limit 100 the token
                // becomes "LIMIT 100 OFFSET 200".
                return query.Replace("FetchLimit", $"LIMIT {batchLimit} OFFSET {batchStartRowNumber}");
            }
            catch (Exception)
            {
                return query ?? string.Empty;
            }
        }

        private int GetDataFetchLimitPerBatch()
        {
            int defaultLimitPerBatch = 100;
            if (CustomProperties != null && CustomProperties.TryGetValue("DataFetchLimitPerBatch", out object fetchLimit))
            {
                // A value that does not parse keeps the default 100.
                return int.TryParse(fetchLimit?.ToString(), out int parsedLimit) ? parsedLimit : defaultLimitPerBatch;
            }
            return defaultLimitPerBatch;
        }

        /// <summary>
        /// Gets the data table of given dataSet with the vendor based prefix
        /// </summary>
        /// <param name="error">The error message if the retrieval fails</param>
        /// <returns>Returns the DataTable as retrieved data result</returns>
        public object GetData(out string error)
        {
            error = string.Empty;
            try
            {
                using (SSHConnection sshConnection = new SSHConnection(ConnectionProperties.SSHConnectionSettings, GetHostDetails(ConnectionProperties.ConnectionString)))
                {
                    using (NpgsqlConnection npgSqlConnection = new NpgsqlConnection(GetConnectionString(sshConnection)))
                    {
                        return this.GetTable(npgSqlConnection, this.Command.Text);
                    }
                }
            }
            catch (Exception exception)
            {
                error = exception.Message;
                PostgreSQLLogHandler.LogError(Helper?.Logger, exception.Message, exception, System.Reflection.MethodBase.GetCurrentMethod(), ErrorType.Report);
            }

            return null;
        }

        public object GetQuerySchema(out string error)
        {
            NpgsqlConnection npgSqlConnection = null;
            try
            {
                using (SSHConnection sshConnection = new SSHConnection(ConnectionProperties.SSHConnectionSettings, GetHostDetails(ConnectionProperties.ConnectionString)))
                {
                    using (npgSqlConnection = new NpgsqlConnection(GetConnectionString(sshConnection)))
                    {
                        error = string.Empty;
                        DataTable table = new DataTable();
                        npgSqlConnection.Open();
                        using (NpgsqlCommand command = npgSqlConnection.CreateCommand())
                        {
                            command.CommandText = this.Command.Text;
                            // As in GetTable, only the default 30-second timeout is replaced by
                            // the configured one.
                            if (command.CommandTimeout == 30)
                            {
                                command.CommandTimeout = this.Command.Timeout;
                            }
                            command.CommandType = (this.Command.CommandType == CommandType.StoredProcedure) ? System.Data.CommandType.StoredProcedure : System.Data.CommandType.Text;
                            this.UpdateParameters(command);
                            // SingleRow asks the provider for one row only, which is enough to
                            // learn the result's columns and types.
                            NpgsqlDataReader npgSqlDataReader = command.ExecuteReader(CommandBehavior.SingleRow);
                            table.Load(npgSqlDataReader);
                            return table;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                error = exception.Message;
                PostgreSQLLogHandler.LogError(Helper?.Logger, exception.Message, exception, System.Reflection.MethodBase.GetCurrentMethod(), ErrorType.Report);
                throw exception;
            }
            finally
            {
                // A connection is closed here even when the schema read throws, and the exception
                // is rethrown after logging.
                if (npgSqlConnection != null)
                {
                    npgSqlConnection.Close();
                }
            }
        }

        #endregion

        #region Private Methods

        public string GenerateQuery(QueryBuilderModel queryBuilderModel)
        {
            string combinedQuery = string.Empty;
            try
            {
                if (!string.IsNullOrEmpty(queryBuilderModel.Query))
                {
                    if (queryBuilderModel.ItemType == ModelType.Chart)
                    {
                        return GenerateChartQuery(queryBuilderModel);
                    }

                    // The user query is wrapped as a CTE so window columns can be added without
                    // parsing it.
                    string baseDataCTE = "WITH BaseData AS (" + queryBuilderModel.Query + ")";
                    if (queryBuilderModel.AggregationFields != null && queryBuilderModel.AggregationFields.Count > 0)
                    {
                        string aggregateClause = GenerateAggregatedQuery(queryBuilderModel);
                        string rowNumberClause = GenerateRowNumberQuery(queryBuilderModel);
                        List<string> partitionClauses = new List<string>();
                        if (!string.IsNullOrEmpty(aggregateClause))
                        {
                            partitionClauses.Add(aggregateClause);
                        }
                        if (!string.IsNullOrEmpty(rowNumberClause))
                        {
                            partitionClauses.Add(rowNumberClause);
                        }
                        // The CTE text is followed directly by a SELECT only when there is no
                        // toggle; with a toggle, the text ends after the CTE list for the caller
                        // to complete.
                        combinedQuery = baseDataCTE +
                            ",AggregatedDataWithRanks AS (SELECT BaseData.*," +
                            string.Join(", ", partitionClauses) + " FROM BaseData)";
                        if (!queryBuilderModel.ToggleInformation.HasToggle)
                        {
                            // "FetchLimit" is a token that AddRowNumberClause later replaces with
                            // LIMIT and OFFSET for batched reads.
                            combinedQuery += "SELECT * FROM AggregatedDataWithRanks ORDER BY row_number FetchLimit";
                        }
                    }
                    else
                    {
                        combinedQuery = baseDataCTE + ", BaseDataWithRowNumbers AS (SELECT BaseData.*, " + GenerateRowNumberQuery(queryBuilderModel) + " FROM BaseData)";
                        if (!queryBuilderModel.ToggleInformation.HasToggle)
                        {
                            combinedQuery += "SELECT * FROM BaseDataWithRowNumbers ORDER BY row_number FetchLimit";
                        }
                    }
                }
                // A model without a query returns an empty string.
                return !string.IsNullOrEmpty(combinedQuery) ? combinedQuery : "";
            }
            catch (Exception)
            {
                throw;
            }
        }

        private string GenerateChartQuery(QueryBuilderModel queryBuilderModel)
        {
            try
            {
                List<string> categoryFields = queryBuilderModel.ChartInformation?.CategoryFields;
                List<string> valueAggregations = GetAggregationColumns(queryBuilderModel, false);
                List<string> chartPropertyAggregations = GetAggregationColumns(queryBuilderModel, true);

                string chartDataClause = string.Empty;
                string chartPropertyData = string.Empty;

                // With both categories and aggregations the data is grouped by category; otherwise
                // DISTINCT over category and value columns stands in for grouping.
                if (categoryFields?.Count > 0 && valueAggregations?.Count > 0)
                {
                    chartDataClause = @"
                    ChartData AS (
                        SELECT 
                            " + string.Join(", ", categoryFields) + @",
                            " + string.Join(", ", valueAggregations) + @"
                        FROM (" + queryBuilderModel.Query + @") AS SourceData
                        GROUP BY " + string.Join(", ", categoryFields) + @"
                    )";
                }
                else
                {
                    List<string> allChartColumns = GetChartColumns(queryBuilderModel);
                    if (allChartColumns?.Count > 0)
                    {
                        chartDataClause = @"
                        ChartData AS (
                            SELECT DISTINCT 
                                " + string.Join(", ", allChartColumns) + @"
                            FROM (" + queryBuilderModel.Query + @") AS SourceData
                        )";
                    }
                }

                if (chartPropertyAggregations?.Count > 0)
                {
                    chartPropertyData = @",
                    ChartPropertiesData AS (
                        SELECT 
                            " + string.Join(", ", chartPropertyAggregations) + @"
                        FROM (" + queryBuilderModel.Query + @") AS SourceData
                    )";
                }

                // Category columns get the "cd." prefix only when the cross join is built, which
                // brings in a second source; with no categories the output is sorted by its first
                // column.
                string orderBy = categoryFields?.Count > 0
                    ? string.Join(", ", categoryFields.Select(col => string.IsNullOrEmpty(chartPropertyData) ? col : $"cd.{col}"))
                    : "1";

                if (!string.IsNullOrEmpty(chartDataClause))
                {
                    if (!string.IsNullOrEmpty(chartPropertyData))
                    {
                        // The properties CTE has no GROUP BY, so it yields one row, and the cross
                        // join repeats it beside every chart row.
                        return @"
                        WITH " + chartDataClause + chartPropertyData + @"
                        SELECT 
                            cd.*,
                            cpd.*
                        FROM ChartData cd
                        CROSS JOIN ChartPropertiesData cpd
                        ORDER BY " + orderBy;
                    }
                    else
                    {
                        return @"
                    WITH " + chartDataClause + @"
                    SELECT * FROM ChartData
                    ORDER BY " + orderBy;
                    }
                }

                // Without any chart columns the source query is returned unchanged, and it is also
                // the result when building fails.
                return queryBuilderModel.Query;
            }
            catch (Exception)
            {
                return queryBuilderModel.Query;
            }
        }

        private List<string> GetChartColumns(QueryBuilderModel queryBuilderModel)
        {
            List<string> columns = new List<string>();

            if (queryBuilderModel.ChartInformation?.CategoryFields != null)
            {
                columns.AddRange(queryBuilderModel.ChartInformation.CategoryFields);
            }

            if (queryBuilderModel.ChartInformation?.ValueFields != null)
            {
                columns.AddRange(queryBuilderModel.ChartInformation.ValueFields);
            }

            return columns;
        }

        private List<string> GetAggregationColumns(QueryBuilderModel queryBuilderModel, bool isChartProperty)
        {
            if (queryBuilderModel?.ChartInformation == null)
                return null;

            List<string> aggregations = new List<string>();

            if (!isChartProperty && queryBuilderModel.ChartInformation.AggregationFields != null)
            {
                foreach (var field in queryBuilderModel.ChartInformation.AggregationFields)
                {
                    string formattedAggregation = GetFormatAggregation(field.AggregationType, field.FieldName);
                    // The alias combines the enum name and the field, so Sum on Sales becomes
                    // "SumofSales".
                    string alias = $"{field.AggregationType}of{field.FieldName}";
                    aggregations.Add($"{formattedAggregation} AS {alias}");
                }
            }
            else if (isChartProperty && queryBuilderModel.ChartInformation.ChartPropertyFields != null)
            {
                foreach (var field in queryBuilderModel.ChartInformation.ChartPropertyFields)
                {
                    // Undefined aggregation types are skipped, since the default branch would emit
                    // "Undefined(field)".
                    if (field.AggregationType != AggregationType.Undefined)
                    {
                        string formattedAggregation = GetFormatAggregation(field.AggregationType, field.FieldName);
                        // The "_ChartProperty" suffix keeps these aliases apart from value
                        // aggregations on the same field and type.
                        string alias = $"{field.AggregationType}of{field.FieldName}_ChartProperty";
                        aggregations.Add($"{formattedAggregation} AS {alias}");
                    }
                }
            }

            // Null instead of an empty list tells callers that no aggregation applies.
            return aggregations.Count > 0 ? aggregations : null;
        }

        private string GetFormatAggregation(AggregationType type, string fieldName)
        {
            switch (type)
            {
                case AggregationType.DistinctCount:
                    return $"COUNT(DISTINCT {fieldName})";
                case AggregationType.Average:
                    // The cast to double precision keeps averages of integer columns from being
                    // returned as numeric.
                    return $"AVG({fieldName}::DOUBLE PRECISION)";
                default:
                    // Other types use the enum name as the SQL function, so Sum becomes
                    // "Sum(field)"; this works only where the name matches a PostgreSQL aggregate.
                    return $"{type}({fieldName})";
            }
        }

        private string GenerateAggregatedQuery(QueryBuilderModel queryBuilderModel)
        {
            if (queryBuilderModel?.GroupExpressions == null ||
                queryBuilderModel.AggregationFields == null ||
                !queryBuilderModel.AggregationFields.Any())
            {
                return string.Empty;
            }

            // Groups are split into parent (IsChildGroup false) and child sets.
            var groupsByHierarchy = queryBuilderModel.GroupExpressions.ToLookup(g => g.IsChildGroup);
            string parentGroupNames = string.Join(",", groupsByHierarchy[false].Select(g => g.GroupName));
            string parentGroupFields = string.Join(",", groupsByHierarchy[false].Select(g => g.GroupFieldName));
            string childGroupFields = string.Join(",", groupsByHierarchy[true].Select(g => g.GroupFieldName));
            string groupByFields = string.IsNullOrEmpty(childGroupFields) ?
                                 parentGroupFields :
                                 string.Join(",", new[] { parentGroupFields, childGroupFields }
                                     .Where(s => !string.IsNullOrEmpty(s)));

            List<string> partitionClauses = new List<string>();
            foreach (var aggregationField in queryBuilderModel.AggregationFields)
            {
                string aggregationFormat = GetFormatAggregation(aggregationField.AggregationType, aggregationField.FieldName);

                // Parent group partition
                if (!string.IsNullOrEmpty(parentGroupNames))
                {
                    // The parent aggregation partitions by the parent group fields, and its alias
                    // starts with the parent group names joined by underscores.
                    partitionClauses.Add($"{aggregationFormat} OVER (PARTITION BY {parentGroupFields}) AS {parentGroupNames.Replace(',', '_')}_{aggregationField.FieldName}_{aggregationField.AggregationType}");
                }

                // Child group partition
                if (!string.IsNullOrEmpty(childGroupFields))
                {
                    partitionClauses.Add($"{aggregationFormat} OVER (PARTITION BY {groupByFields}) AS {childGroupFields.Replace(',', '_')}_{aggregationField.FieldName}_{aggregationField.AggregationType}");
                }

                // Overall aggregation
                partitionClauses.Add($"{aggregationFormat} OVER () AS {aggregationField.FieldName}_{aggregationField.AggregationType}");
            }

            return string.Join(", ", partitionClauses);
        }

        private string GenerateRowNumberQuery(QueryBuilderModel queryBuilderModel)
        {
            if (queryBuilderModel.GroupExpressions == null || queryBuilderModel.GroupExpressions.Count == 0)
            {
                // Without groups, row numbers follow no defined order.
                return "ROW_NUMBER() OVER (ORDER BY (SELECT NULL)) AS row_number";
            }

            // With groups, rows are numbered in group-field order, so the numbering follows the
            // grouping.
            string orderField = string.Join(", ", queryBuilderModel.GroupExpressions.Select(g => g.GroupFieldName));

            return $"ROW_NUMBER() OVER (ORDER BY {orderField}) AS row_number";
        }

        private string GenerateSortingFields(QueryBuilderModel queryBuilderModel)
        {
            return string.Join(",", queryBuilderModel.GroupExpressions.Select(groupExpression => groupExpression.SortField));
        }

        #endregion
    }
}

// Stand-in for the host's data extension contract: the attribute that names an extension, the
// interface the host calls it through, the connection and command it hands in, and the utility
// that reads custom properties.
using System;
using System.Collections.Generic;
using System.Data;
using BoldReports.Web;

namespace BoldReports.Data
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ExtensionConfigAttribute : Attribute
    {
        public string Name { get; set; }

        public bool Visibility { get; set; }
    }

    public interface IDataExtension
    {
        ConnectionProperties ConnectionProperties { get; set; }

        Command Command { get; set; }

        Dictionary<string, object> CustomProperties { get; set; }

        ExtensionHelper Helper { get; set; }

        bool TestConnection(out string error);

        DataTable GetDatabases(out string error);

        SchemaData GetDataSourceSchema(SchemaDataInfo SchemaDataInfo, out string error);

        Dictionary<string, SchemaData> GetTableColumns(List<SchemaDataInfo> schemaDataList, out string error);

        string GetCommandText(QueryBuilderDesignInfo designInfo, out string error);

        List<Joiner> ValidateAutoJoin(List<string> tableNames, out string error);

        List<Joiner> ValidateTableRelations(List<Joiner> Joins, out string error);

        RemoveTableData RemoveQueryTable(QueryJoinerInfo joinerInfo, out string error);

        object GetDesignerState(out string errorMessage);

        object GetData(out string error);

        object GetQuerySchema(out string error);

        string GenerateQuery(QueryBuilderModel queryBuilderModel);

        object GetDataOnDemand(out string error, long batchStartRowNumber = 0, long maxRowsPerBatch = 0);
    }

    public class ConnectionProperties
    {
        public string DataProvider { get; set; }

        public string ConnectionString { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public Dictionary<string, string> CustomProperties { get; set; }

        public SSHConnectionSettings SSHConnectionSettings { get; set; }
    }

    public enum CommandType
    {
        Text,
        StoredProcedure,
    }

    public class Command
    {
        public string Text { get; set; }

        public CommandType CommandType { get; set; }

        public int Timeout { get; set; }

        public List<CommandParameter> Parameters { get; set; }
    }

    public class CommandParameter
    {
        public string Name { get; set; }

        public object Value { get; set; }

        public string DataType { get; set; }
    }

    public static class ExtensionUtil
    {
        public static string GetDesignStateProperty(Dictionary<string, object> properties, string name, string fallback)
        {
            return properties != null && properties.TryGetValue(name, out object value) && value != null ? value.ToString() : fallback;
        }

        public static string GetCustomProperty(string name, ConnectionProperties connectionProperties)
        {
            string value = null;
            connectionProperties?.CustomProperties?.TryGetValue(name, out value);
            return value;
        }
    }
}

// Stand-in for the host's schema tree: the nodes an extension returns for the designer's data
// source browser, the request that asks for them, and the report definition's column and key
// descriptions.
using System.Collections.Generic;
using BoldReports.RDL.Data;

namespace BoldReports.Data
{
    public enum SchemaTypes
    {
        Database,
        Schema,
        Category,
        Table,
        View,
        Column,
        SCHEMANAME,
        TABLENAME,
        VIEWNAME,
        CTE,
        SearchResult,
        GetSchemaList,
    }

    public class SchemaData
    {
        public string Name { get; set; }

        public SchemaTypes SchemaType { get; set; }

        public bool hasChildLoaded { get; set; }

        public List<SchemaData> Data { get; set; }

        public Column Field { get; set; }
    }

    public class SchemaDataInfo
    {
        public SchemaTypes QueryingType { get; set; }

        public Dictionary<string, string> SchemaData { get; set; }
    }
}

namespace BoldReports.RDL.Data
{
    public class Column
    {
        public bool IsNullable { get; set; }

        public string DataType { get; set; }

        public bool IsPrimaryKey { get; set; }

        public bool IsForeignKey { get; set; }

        public ForeignKey ForeignKey { get; set; }
    }

    public class ForeignKey
    {
        public string Constraint { get; set; }

        public string Field { get; set; }

        public string RelationField { get; set; }

        public string RelationSchema { get; set; }

        public string RelationTable { get; set; }

        public string Schema { get; set; }

        public string Table { get; set; }
    }
}

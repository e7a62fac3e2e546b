// Stand-in for the host's visual query designer models: what the designer hands an extension to
// build SQL from (tables, columns, joins, filters, formula expressions, stored procedures), the
// join lists it asks about, and the model that GenerateQuery turns into batched or chart queries.
using System;
using System.Collections.Generic;

namespace BoldReports.Data
{
    public class QueryBuilderDesignInfo
    {
        public List<QueryTable> Tables { get; set; }

        public List<Join> Joins { get; set; }

        public List<QueryFilter> Filters { get; set; }

        public Expression Expression { get; set; }

        public List<Expression> Expressions { get; set; }

        public StoredProcedure StoredProcedure { get; set; }

        public bool IsPreview { get; set; }
    }

    public class TableInfo
    {
        public string Name { get; set; }

        public SchemaTypes SchemaTypes { get; set; }
    }

    public class QueryTable
    {
        public string Name { get; set; }

        public List<TableInfo> TableInfo { get; set; }

        public List<QueryColumn> Columns { get; set; }
    }

    public class QueryColumn
    {
        public string Name { get; set; }

        public string AliasName { get; set; }

        public bool IsSelected { get; set; }

        public string AggregateType { get; set; }
    }

    public enum JoinType
    {
        InnerJoin,
        LeftJoin,
        RightJoin,
        FullJoin,
    }

    public class Join : ICloneable
    {
        public List<TableInfo> LeftTableInfo { get; set; }

        public List<TableInfo> RightTableInfo { get; set; }

        public string RelationKey { get; set; }

        public JoinType JoinType { get; set; }

        public List<JoinField> JoinFields { get; set; }

        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }

    public class JoinField
    {
        public string LeftField { get; set; }

        public string RightField { get; set; }

        public string OperatorType { get; set; }

        public bool IsValueChecked { get; set; }

        public string FieldValue { get; set; }
    }

    public class QueryFilter
    {
        public string Name { get; set; }

        public List<TableInfo> TableInfo { get; set; }

        public string DataType { get; set; }

        public string Operator { get; set; }

        public string Condition { get; set; }

        public FilterValue Value { get; set; }

        public bool IsQueryParameter { get; set; }

        public FilterParameterName ParameterName { get; set; }
    }

    public class FilterValue
    {
        public object Value1 { get; set; }

        public object Value2 { get; set; }
    }

    public class FilterParameterName
    {
        public string Parameter1 { get; set; }

        public string Parameter2 { get; set; }
    }

    public class Expression
    {
        public string Name { get; set; }

        public string QueryExp { get; set; }
    }

    public class StoredProcedure
    {
        public List<TableInfo> ProcedureInfo { get; set; }

        public List<SParameter> Parameters { get; set; }
    }

    public class SParameter
    {
        public string Value { get; set; }
    }

    public class Joiner
    {
        public string LeftTable { get; set; }

        public string RightTable { get; set; }
    }

    public class QueryJoinerInfo
    {
        public string TableName { get; set; }

        public List<string> TableNames { get; set; }

        public List<Joiner> Joins { get; set; }
    }

    public class RemoveTableData
    {
        public List<string> DependentTables { get; set; }

        public List<Joiner> Joins { get; set; }
    }

    public enum ModelType
    {
        Table,
        Chart,
    }

    public enum AggregationType
    {
        Undefined,
        Sum,
        Average,
        Count,
        DistinctCount,
        Min,
        Max,
    }

    public class QueryBuilderModel
    {
        public string Query { get; set; }

        public ModelType ItemType { get; set; }

        public List<AggregationField> AggregationFields { get; set; }

        public List<GroupExpression> GroupExpressions { get; set; }

        public ToggleInformation ToggleInformation { get; set; }

        public ChartInformation ChartInformation { get; set; }
    }

    public class AggregationField
    {
        public string FieldName { get; set; }

        public AggregationType AggregationType { get; set; }
    }

    public class GroupExpression
    {
        public string GroupName { get; set; }

        public string GroupFieldName { get; set; }

        public bool IsChildGroup { get; set; }

        public string SortField { get; set; }
    }

    public class ToggleInformation
    {
        public bool HasToggle { get; set; }
    }

    public class ChartInformation
    {
        public List<string> CategoryFields { get; set; }

        public List<string> ValueFields { get; set; }

        public List<AggregationField> AggregationFields { get; set; }

        public List<AggregationField> ChartPropertyFields { get; set; }
    }
}

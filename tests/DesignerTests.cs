/*
 * Checks the SQL that GetCommandText builds from query designer models by running that SQL through
 * GetData against the shop test database, and tests the join-list helpers on plain Joiner lists.
 * The helpers Table, Column and Filter build design parts for tables in the sales schema. Rows
 * swaps in a fresh text command for each SQL string and flattens the result rows, so expected
 * values are "|"-joined strings. Invalid designs are expected to give an empty SQL string together
 * with an error message, not an exception.
 */
using System.Collections.Generic;
using System.Data;
using CommandType = BoldReports.Data.CommandType;
using System.Linq;
using BoldReports.Data;
using BoldReports.Data.PostgreSQL;
using Xunit;

namespace Tests
{
    public class DesignerTests
    {
        /// <summary>
        /// Table info is built by Server.Table from the schema name "sales" and the table name.
        /// </summary>
        private static QueryTable Table(string name, params QueryColumn[] columns)
        {
            return new QueryTable { Name = name, TableInfo = Server.Table("sales", name), Columns = columns.ToList() };
        }

        private static QueryColumn Column(string name, string alias = null, string aggregate = null)
        {
            // Every column built here is marked selected, so it takes part in the generated SELECT
            // list.
            return new QueryColumn { Name = name, AliasName = alias, AggregateType = aggregate, IsSelected = true };
        }

        private static List<string> Rows(PostgreSQLData extension, string sql)
        {
            // The whole Command is replaced, so any earlier parameters or StoredProcedure command
            // type are dropped and the SQL always runs as plain text. A failure reports both the
            // error and the SQL that caused it.
            extension.Command = new Command { Text = sql, CommandType = CommandType.Text, Timeout = 30 };
            var table = (DataTable)extension.GetData(out string error);
            Assert.True(error == string.Empty, error + "\n" + sql);
            return table.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)).ToList();
        }

        private static QueryFilter Filter(string table, string column, string dataType, string op, object value1, object value2 = null)
        {
            // IsQueryParameter stays false, so the values are placed in the query as given rather
            // than bound to report parameters.
            return new QueryFilter
            {
                Name = column,
                TableInfo = Server.Table("sales", table),
                DataType = dataType,
                Operator = op,
                Value = new FilterValue { Value1 = value1, Value2 = value2 },
            };
        }

        [Fact]
        public void GetCommandText_ColumnsExpressionsFiltersAndPreview_RunThroughGetData()
        {
            var extension = Server.Extension();
            // Expressions refer to columns as [id], to an aliased column as [name(Customer)], and
            // to earlier expressions by their lowercased names, as in [shout] and [next]. Chained,
            // these give Next = id + 1 and Twice = Next * 2, so customer 1 yields 2 and 4. The
            // Paris filter keeps Anna and Boris, and the preview flag adds LIMIT 100 at the end.
            var design = new QueryBuilderDesignInfo
            {
                Tables = new List<QueryTable> { Table("customers", Column("id"), Column("name", "Customer")) },
                Expressions = new List<Expression>
                {
                    new Expression { Name = "Shout", QueryExp = "concat(upper([name(Customer)]), '!')" },
                    new Expression { Name = "Again", QueryExp = "[shout]" },
                    new Expression { Name = "Next", QueryExp = "[id] + 1" },
                    new Expression { Name = "Twice", QueryExp = "[next] * 2" },
                },
                Filters = new List<QueryFilter> { Filter("customers", "city", "System.String", "=", "Paris") },
                IsPreview = true,
            };
            string sql = extension.GetCommandText(design, out string error);
            Assert.Equal(string.Empty, error);
            Assert.Contains("AS \"Customer\"", sql);
            Assert.EndsWith("LIMIT 100", sql);
            Assert.Equal(new[] { "1|Anna|ANNA!|ANNA!|2|4", "2|Boris|BORIS!|BORIS!|3|6" }, Rows(extension, sql).OrderBy(r => r));

            // With only aggregated columns the result is a single row: amount summed to 135.75 and
            // four ids counted. The alias Total renames the first column.
            design = new QueryBuilderDesignInfo { Tables = new List<QueryTable> { Table("orders", Column("amount", "Total", "Sum"), Column("id", null, "Count")) } };
            sql = extension.GetCommandText(design, out error);
            Assert.Equal(new[] { "135.75|4" }, Rows(extension, sql));

            // Mixing a plain column with an aggregate groups by the plain column, giving one sum
            // per customer_id.
            design = new QueryBuilderDesignInfo { Tables = new List<QueryTable> { Table("orders", Column("customer_id"), Column("amount", null, "Sum")) } };
            Assert.Equal(new[] { "1|30.50", "2|5.25", "3|100.00" }, Rows(extension, extension.GetCommandText(design, out error)).OrderBy(r => r));
            // StDev and Var are the sample forms and StDevP and VarP the population forms:
            // 1482.6992 × 4 / 3 = 1976.9323, and the standard deviations are their square roots.
            design = new QueryBuilderDesignInfo { Tables = new List<QueryTable> { Table("orders", Column("amount", null, "StDev"), Column("amount", null, "StDevP"), Column("amount", null, "Var"), Column("amount", null, "VarP")) } };
            Assert.Equal(new[] { "44.4627067514638234|38.5058335677855440|1976.9322916666666667|1482.6992187500000000" }, Rows(extension, extension.GetCommandText(design, out error)));
        }

        [Fact]
        public void GetCommandText_JoinsTwoTables()
        {
            var extension = Server.Extension();
            var design = new QueryBuilderDesignInfo
            {
                Tables = new List<QueryTable> { Table("orders", Column("id")), Table("customers", Column("name")) },
                Joins = new List<Join>
                {
                    new Join
                    {
                        // The left and right table infos, together with JoinFields, make an ON
                        // clause of customer_id = id. LeftJoin is written as LEFT OUTER JOIN.
                        LeftTableInfo = Server.Table("sales", "orders"),
                        RightTableInfo = Server.Table("sales", "customers"),
                        RelationKey = "orders-customers",
                        JoinType = JoinType.LeftJoin,
                        JoinFields = new List<JoinField> { new JoinField { LeftField = "customer_id", RightField = "id", OperatorType = "=" } },
                    },
                },
                Filters = new List<QueryFilter> { Filter("orders", "amount", "System.Decimal", ">=", "20") },
            };
            string sql = extension.GetCommandText(design, out string error);
            Assert.Contains("LEFT OUTER JOIN", sql);
            // The filter amount >= 20 leaves orders 2 and 4; " ORDER BY 1" is appended so the
            // comparison does not depend on row order.
            Assert.Equal(new[] { "2|Anna", "4|Chen" }, Rows(extension, sql + " ORDER BY 1"));

            // Join operators are checked against a fixed set, and anything else fails the whole
            // build with the operator quoted in the error.
            design.Joins[0].JoinFields[0].OperatorType = "; drop table x; --";
            Assert.Equal(string.Empty, extension.GetCommandText(design, out error));
            Assert.Equal("Invalid Operator Type: ; drop table x; --", error);

            design.Joins[0].JoinFields[0].OperatorType = "=";
            // Filter operators go through the same check, and "Contains" is rejected for this
            // decimal filter.
            design.Filters[0].Operator = "Contains";
            Assert.Equal(string.Empty, extension.GetCommandText(design, out error));
            Assert.Equal("Invalid Operator Type: Contains", error);
        }

        [Fact]
        public void GetCommandText_StoredProcedureCallRunsThroughGetData()
        {
            var extension = Server.Extension();
            // The stored-procedure path is chosen by the extension's command type, not by the
            // design alone.
            extension.Command.CommandType = CommandType.StoredProcedure;
            var design = new QueryBuilderDesignInfo
            {
                StoredProcedure = new StoredProcedure
                {
                    ProcedureInfo = Server.Table("sales", "add_bonus"),
                    Parameters = new List<SParameter> { new SParameter { Value = "5" }, new SParameter { Value = "2.5" } },
                },
            };
            string sql = extension.GetCommandText(design, out string error);
            // Each parameter value is written as a quoted string literal in a CALL statement. Rows
            // then runs it as text, and the procedure's single result row is 7.5 for 5 and 2.5.
            Assert.Equal("CALL \"sales\".\"add_bonus\"('5','2.5')", sql);
            Assert.Equal(new[] { "7.5" }, Rows(extension, sql));
        }

        [Fact]
        public void GetCommandText_ReportsAFormulaWithAWrongArgumentCount()
        {
            var extension = Server.Extension();
            var design = new QueryBuilderDesignInfo
            {
                Tables = new List<QueryTable> { Table("orders", Column("id")) },
                Expression = new Expression { Name = "Bad", QueryExp = "power([amount])" },
            };
            // A single Expression goes through the same argument-count check as the Expressions
            // list; power with one argument gives empty SQL and a named error.
            Assert.Equal(string.Empty, extension.GetCommandText(design, out string error));
            Assert.Equal("Invalid Arguments in power Expression", error);
        }

        [Fact]
        public void ValidateAutoJoin_JoinsTheGivenTablesByTheirForeignKeys()
        {
            var extension = Server.Extension();
            // Only the orders and customers pair gives a joiner, with orders on the left;
            // vip_customers gets none, so orders with vip_customers alone gives an empty list.
            var joiners = extension.ValidateAutoJoin(new List<string> { "customers", "vip_customers", "orders" }, out string error);
            Assert.Equal(string.Empty, error);
            Joiner joiner = Assert.Single(joiners);
            Assert.Equal(("orders", "customers"), (joiner.LeftTable, joiner.RightTable));
            Assert.Empty(extension.ValidateAutoJoin(new List<string> { "orders", "vip_customers" }, out error));
        }

        [Fact]
        public void ValidateTableRelations_ReturnsTheJoinCutOffFromTheChain()
        {
            // a–b–c form one connected chain, while d–e shares no table with it.
            var joins = new List<Joiner>
            {
                new Joiner { LeftTable = "a", RightTable = "b" },
                new Joiner { LeftTable = "b", RightTable = "c" },
                new Joiner { LeftTable = "d", RightTable = "e" },
            };
            var isolated = Server.Extension().ValidateTableRelations(joins, out string error);
            Assert.Equal(string.Empty, error);
            // The joiner returned is the caller's own instance, not a copy, and with the chain
            // alone nothing is reported.
            Assert.Same(joins[2], Assert.Single(isolated));
            Assert.Empty(Server.Extension().ValidateTableRelations(joins.Take(2).ToList(), out error));
        }

        [Fact]
        public void RemoveQueryTable_KeepsTheOtherJoinsAndListsTheTableLeftAlone()
        {
            // Removing c drops both joins that name it; a–b survives as the same instance, and d,
            // whose only link was to c, is listed as dependent.
            var joins = new List<Joiner>
            {
                new Joiner { LeftTable = "a", RightTable = "b" },
                new Joiner { LeftTable = "b", RightTable = "c" },
                new Joiner { LeftTable = "c", RightTable = "d" },
            };
            var removed = Server.Extension().RemoveQueryTable(new QueryJoinerInfo { TableName = "c", TableNames = new List<string> { "a", "b", "c", "d" }, Joins = joins }, out string error);
            Assert.Equal(string.Empty, error);
            Assert.Equal(new[] { "d" }, removed.DependentTables);
            Assert.Same(joins[0], Assert.Single(removed.Joins));
        }

        [Fact]
        public void RemoveQueryTable_WithNoJoinLeft_DoesNotListTheRemovedTable()
        {
            var joins = new List<Joiner>
            {
                new Joiner { LeftTable = "a", RightTable = "b" },
                new Joiner { LeftTable = "b", RightTable = "c" },
            };
            // Removing b drops both joins, so no join is left, and only "a" is expected among the
            // dependent tables.
            var removed = Server.Extension().RemoveQueryTable(new QueryJoinerInfo { TableName = "b", TableNames = new List<string> { "a", "b", "c" }, Joins = joins }, out string error);
            Assert.Equal(new[] { "a" }, removed.DependentTables);
            Assert.Empty(removed.Joins);
        }
    }
}

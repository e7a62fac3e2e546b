/*
 * Runs the PostgreSQL data extension against a live server with a test database named shop, built
 * through the Server helper with an optional connection string and logger. Each test sets the
 * command text, parameters or custom properties on a fresh extension and checks the returned
 * DataTable, error string and logged messages. GenerateQuery output is written back into
 * Command.Text and read through GetDataOnDemand, so those tests cover both steps together. The
 * expected rows fix the seeded data: orders 1 to 4 for customers Anna, Boris and Chen, with
 * amounts summing to 135.75.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BoldReports.Data;
using BoldReports.Data.PostgreSQL;
using Xunit;

namespace Tests
{
    public class DataTests
    {
        [Fact]
        public void TestConnection_ReachesTheServer_AndReportsAClosedPort()
        {
            // Success is reported as an empty string, not null, and the tests below compare errors
            // to string.Empty throughout.
            Assert.True(Server.Extension().TestConnection(out string error));
            Assert.Equal(string.Empty, error);

            // Binding port 0 lets the OS pick a free port; stopping the listener straight away
            // leaves nothing listening there, so the connection is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var logger = new Logger();
            var extension = Server.Extension(connectionString: $"Host=127.0.0.1;Port={port};Database=shop", logger: logger);
            Assert.False(extension.TestConnection(out error));
            Assert.Contains("Failed to connect", error);
            // The failure must be logged exactly once, with the same text that was returned
            // through error.
            Assert.Equal(new[] { error }, logger.Messages);
        }

        [Fact]
        public void GetDatabases_ListsTheTestDatabase()
        {
            DataTable databases = Server.Extension().GetDatabases(out string error);
            Assert.Equal(string.Empty, error);
            // The database list comes back as a DataTable whose name column is spelled "DataBase".
            Assert.Contains("shop", databases.Rows.Cast<DataRow>().Select(r => r["DataBase"].ToString()));
        }

        [Fact]
        public void GetData_BindsIntAndUuidParameters_AndCapsRowsByFetchLimit()
        {
            var extension = Server.Extension();
            extension.Command.Text = "select id from sales.orders where id > @id order by id";
            // Parameter values arrive as strings and are converted by their DataType name. The
            // name is given here without "@" and below with it, and both forms must bind. For
            // example, id > 1 leaves orders 2, 3 and 4.
            extension.Command.Parameters = new List<CommandParameter> { new CommandParameter { Name = "id", Value = "1", DataType = "System.Int32" } };
            var table = (DataTable)extension.GetData(out string error);
            Assert.Equal(string.Empty, error);
            Assert.Equal(new[] { 2, 3, 4 }, table.Rows.Cast<DataRow>().Select(r => (int)r["id"]));

            extension.Command.Text = "select name from sales.customers where token = @token";
            extension.Command.Parameters = new List<CommandParameter> { new CommandParameter { Name = "@token", Value = "b1eebc99-9c0b-4ef8-bb6d-6bb9bd380a22", DataType = "System.Guid" } };
            table = (DataTable)extension.GetData(out error);
            Assert.Equal("Boris", Assert.Single(table.Rows.Cast<DataRow>())["name"]);

            // The extension reads one row past FetchLimit, so the host can tell that more rows exist.
            extension.Command.Text = "select * from sales.orders";
            extension.Command.Parameters = null;
            // FetchLimit is read from the extension's custom properties as a string.
            extension.CustomProperties["FetchLimit"] = "1";
            table = (DataTable)extension.GetData(out error);
            Assert.Equal(2, table.Rows.Count);
        }

        [Fact]
        public void GetData_SendsTheTextNullAsADatabaseNull()
        {
            var extension = Server.Extension();
            extension.Command.Text = "select id from sales.customers where (@vip is null or vip = @vip) order by id";
            // The literal text "NULL" must bind as a database null, so "@vip is null" is true for
            // every row and all three customers come back.
            extension.Command.Parameters = new List<CommandParameter> { new CommandParameter { Name = "vip", Value = "NULL", DataType = "System.Boolean" } };
            var table = (DataTable)extension.GetData(out string error);
            Assert.Equal(string.Empty, error);
            Assert.Equal(3, table.Rows.Count);
        }

        [Fact]
        public void GetData_KeepsALimitTheUserWrote()
        {
            // A query that already has a LIMIT is returned unchanged with false in the tuple's
            // second item. With FetchLimit 100, the user's "limit 2" still caps the result at ids
            // 1 and 2.
            Assert.Equal(Tuple.Create("select 1 limit 5", false), PostgreSQLData.AddLimitClause("select 1 limit 5", 101));
            var extension = Server.Extension();
            extension.CustomProperties["FetchLimit"] = "100";
            extension.Command.Text = "select id from sales.orders order by id limit 2";
            var table = (DataTable)extension.GetData(out string error);
            Assert.Equal(new[] { 1, 2 }, table.Rows.Cast<DataRow>().Select(r => (int)r["id"]));
        }

        [Fact]
        public void GetData_ReturnsNullAndTheErrorForBadSql()
        {
            var logger = new Logger();
            var extension = Server.Extension(logger: logger);
            extension.Command.Text = "select * from sales.missing";
            // Bad SQL gives a null result rather than an empty table; the server's message names
            // the missing relation and is also logged.
            Assert.Null(extension.GetData(out string error));
            Assert.Contains("sales.missing", error);
            Assert.Contains(error, logger.Messages);
        }

        [Fact]
        public void GetQuerySchema_GivesColumnsAndTypes()
        {
            var extension = Server.Extension();
            extension.Command.Text = "select id, amount, placed, note from sales.orders";
            var table = (DataTable)extension.GetQuerySchema(out string error);
            Assert.Equal(string.Empty, error);
            Assert.Equal(new[] { "id", "amount", "placed", "note" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // Column types follow from the query's result description alone, for example int,
            // decimal, DateTime and string for these four columns.
            Assert.Equal(new[] { typeof(int), typeof(decimal), typeof(DateTime), typeof(string) }, table.Columns.Cast<DataColumn>().Select(c => c.DataType));
        }

        [Fact]
        public void GetDesignerState_ShowsFalseOnlyForTheDisabledProperty()
        {
            var extension = Server.Extension();
            extension.CustomProperties["QueryJoinerEnabled"] = "false";
            // The state is an anonymous-style object read through dynamic, with camel-case
            // members. Only the key set to "false" turns its flag off; keys that are absent leave
            // their flags true.
            dynamic state = extension.GetDesignerState(out string error);
            Assert.Equal(string.Empty, error);
            Assert.False((bool)state.queryJoiner);
            Assert.True((bool)state.designerEnabled && (bool)state.queryFilter && (bool)state.queryExpression && (bool)state.queryMembers && (bool)state.queryParameters);
        }

        [Fact]
        public void GenerateQuery_ChartModel_IsReadThroughGetDataOnDemand()
        {
            var extension = Server.Extension();
            extension.Command.Text = extension.GenerateQuery(new QueryBuilderModel
            {
                Query = "select c.country, o.amount from sales.orders o join sales.customers c on c.id = o.customer_id",
                ItemType = ModelType.Chart,
                ChartInformation = new ChartInformation
                {
                    CategoryFields = new List<string> { "country" },
                    AggregationFields = new List<AggregationField> { new AggregationField { FieldName = "amount", AggregationType = AggregationType.Sum } },
                },
            });
            // The chart query sums amount per category. Canada's orders are 5.25 and 100.00, which
            // gives 105.25, and France's give 30.50. The aggregate column is named "sumofamount"
            // and the rows come back in country order.
            var table = (DataTable)extension.GetDataOnDemand(out string error, 0, 10);
            Assert.Equal(string.Empty, error);
            Assert.Equal(new[] { "Canada:105.25", "France:30.50" }, table.Rows.Cast<DataRow>().Select(r => r["country"] + ":" + r["sumofamount"]));
        }

        /// <summary>
        /// The failure message of the assertion is the extension's own error text. Each row is
        /// flattened to its chosen column values joined by "|", so rows compare as strings.
        /// </summary>
        private static List<string> Batch(PostgreSQLData extension, long start, long rows, params string[] columns)
        {
            var table = (DataTable)extension.GetDataOnDemand(out string error, start, rows);
            Assert.True(error == string.Empty, error);
            return table.Rows.Cast<DataRow>().Select(r => string.Join("|", columns.Select(c => r[c]))).ToList();
        }

        [Fact]
        public void GenerateQuery_TableModel_BatchesNeitherOverlapNorSkipRows()
        {
            var extension = Server.Extension();
            extension.Command.Text = extension.GenerateQuery(new QueryBuilderModel { Query = "select id from sales.orders", ToggleInformation = new ToggleInformation() });
            // Two batches of two starting at rows 0 and 2 must together give ids 1 to 4 exactly
            // once each. They are sorted first, so only overlap and gaps are checked, not order.
            Assert.Equal(new[] { "1", "2", "3", "4" }, Batch(extension, 0, 2, "id").Concat(Batch(extension, 2, 2, "id")).OrderBy(id => id));
        }

        [Fact]
        public void GenerateQuery_AggregatesPartitionByTheParentAndChildGroups()
        {
            var extension = Server.Extension();
            extension.Command.Text = extension.GenerateQuery(new QueryBuilderModel
            {
                Query = "select c.country, c.city, o.amount from sales.orders o join sales.customers c on c.id = o.customer_id",
                ToggleInformation = new ToggleInformation(),
                GroupExpressions = new List<GroupExpression>
                {
                    new GroupExpression { GroupName = "Country", GroupFieldName = "country" },
                    new GroupExpression { GroupName = "City", GroupFieldName = "city", IsChildGroup = true },
                },
                AggregationFields = new List<AggregationField> { new AggregationField { FieldName = "amount", AggregationType = AggregationType.Sum } },
            });
            // The country sum is partitioned by country and the city sum by country and city.
            // Paris therefore appears once under Canada with 5.25 and once under France with
            // 30.50. The two French orders each carry the same sums, one row per order.
            Assert.Equal(
                new[] { "Canada|Paris|105.25|5.25", "Canada|Toronto|105.25|100.00", "France|Paris|30.50|30.50", "France|Paris|30.50|30.50" },
                Batch(extension, 0, 10, "country", "city", "country_amount_sum", "city_amount_sum"));
        }

        [Fact]
        public void GetDataOnDemand_KeepsTheDefaultBatchForAnUnparsableLimit()
        {
            var extension = Server.Extension();
            // An unparsable batch size is ignored rather than failing. With a requested row count
            // of 0, the default batch is large enough to return all four orders.
            extension.CustomProperties["DataFetchLimitPerBatch"] = "many";
            extension.Command.Text = extension.GenerateQuery(new QueryBuilderModel { Query = "select id from sales.orders", ToggleInformation = new ToggleInformation() });
            Assert.Equal(4, Batch(extension, 0, 0, "id").Count);
        }
    }
}

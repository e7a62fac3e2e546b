/*
 * Exercises schema browsing against the live test database, the shop database with its sales
 * schema. It covers the whole tree when no SchemaDataInfo is given, and one level at a time when a
 * QueryingType and its keys are passed. It also covers text search, the TableFilter property, and
 * GetTableColumns keyed by UniquePath. Child demands exactly one child with a given name, and Info
 * turns alternating key and value strings into the dictionary the extension reads. The last test
 * repeats tree reading and search over an Amazon Redshift connection.
 */
using System.Collections.Generic;
using System.Linq;
using BoldReports.Data;
using Xunit;

namespace Tests
{
    public class SchemaTests
    {
        private static SchemaData Child(SchemaData node, string name)
        {
            // Fails when no child, or more than one, has the name, so it checks uniqueness as well
            // as presence.
            return Assert.Single(node.Data, child => child.Name == name);
        }

        /// <summary>
        /// Arguments are read in pairs, key then value; an odd count makes keysAndValues[i + 1]
        /// throw, and a repeated key keeps its last value.
        /// </summary>
        private static SchemaDataInfo Info(SchemaTypes type, params string[] keysAndValues)
        {
            var data = new Dictionary<string, string>();
            for (int i = 0; i < keysAndValues.Length; i += 2)
            {
                data[keysAndValues[i]] = keysAndValues[i + 1];
            }

            return new SchemaDataInfo { QueryingType = type, SchemaData = data };
        }

        [Fact]
        public void GetDataSourceSchema_WithNoInfo_GivesTheWholeTree()
        {
            // A null info asks for the whole tree at once: the database at the root, schemas below
            // it, and Tables and Views category nodes below each schema.
            SchemaData tree = Server.Extension().GetDataSourceSchema(null, out string error);
            Assert.Equal(string.Empty, error);
            Assert.Equal(SchemaTypes.Database, tree.SchemaType);
            SchemaData tables = Child(Child(tree, "sales"), "Tables");
            // Sorted before comparing, so this test does not depend on the order the tree lists
            // tables in.
            Assert.Equal(new[] { "customers", "orders" }, tables.Data.Select(t => t.Name).OrderBy(n => n));
            SchemaData orders = Child(tables, "orders");
            Assert.Equal("System.Decimal", Child(orders, "amount").Field.DataType);
            Assert.Equal("System.DateTimeOffset", Child(orders, "placed").Field.DataType);
            // Key flags and the foreign key's target table are filled in on column nodes of the
            // full tree too, not only on per-table requests.
            Assert.True(Child(orders, "id").Field.IsPrimaryKey);
            SchemaData customerId = Child(orders, "customer_id");
            Assert.True(customerId.Field.IsForeignKey);
            Assert.Equal("customers", customerId.Field.ForeignKey.RelationTable);
            SchemaData customers = Child(tables, "customers");
            Assert.Equal("System.Guid", Child(customers, "token").Field.DataType);
            Assert.Equal("System.Boolean", Child(customers, "vip").Field.DataType);
            Assert.Equal("System.DateTime", Child(customers, "joined").Field.DataType);
        }

        [Fact]
        public void GetDataSourceSchema_WithNoInfo_ListsViewsAndMaterializedViews()
        {
            SchemaData views = Child(Child(Server.Extension().GetDataSourceSchema(null, out string error), "sales"), "Views");
            // Not sorted, so the Views category is expected in name order.
            Assert.Equal(new[] { "order_totals", "vip_customers" }, views.Data.Select(v => v.Name));
            Assert.Equal(new[] { "customer_id", "total" }, Child(views, "order_totals").Data.Select(c => c.Name));
        }

        [Fact]
        public void Columns_ComeInTheirTableOrder()
        {
            var extension = Server.Extension();
            // The orders table's declared column order, checked in both the tree and the
            // GetTableColumns result.
            var expected = new[] { "id", "customer_id", "amount", "placed", "note" };
            SchemaData tree = extension.GetDataSourceSchema(null, out string error);
            Assert.Equal(expected, Child(Child(Child(tree, "sales"), "Tables"), "orders").Data.Select(c => c.Name));
            // The UniquePath value "orders" becomes the key of the returned dictionary.
            var columns = extension.GetTableColumns(new List<SchemaDataInfo> { Info(SchemaTypes.Table, "RootSchema", "sales", "TableName", "orders", "UniquePath", "orders") }, out error);
            Assert.Equal(expected, columns["orders"].Data.Select(c => c.Name));
        }

        [Fact]
        public void GetDataSourceSchema_TableFilterNarrowsTheTables()
        {
            var extension = Server.Extension();
            // "ORDER" keeps orders and drops customers, so TableFilter ignores case; the property
            // only affects this extension instance.
            extension.ConnectionProperties.CustomProperties["TableFilter"] = "ORDER";
            SchemaData tree = extension.GetDataSourceSchema(null, out string error);
            Assert.Equal("orders", Assert.Single(Child(Child(tree, "sales"), "Tables").Data).Name);
        }

        [Fact]
        public void GetDataSourceSchema_LoadsEachLevelLazily()
        {
            var extension = Server.Extension();
            // At database level only the type is given, and the database node comes back with its
            // schemas as children.
            SchemaData database = extension.GetDataSourceSchema(Info(SchemaTypes.Database), out string error);
            Assert.Equal("shop", database.Name);
            Assert.Contains(database.Data, s => s.Name == "sales" && s.SchemaType == SchemaTypes.Schema);

            // Each lazy request names its parent through keys: SchemaName for a schema, RootSchema
            // with CategoryName for a category, and RootSchema with TableName for a table or view.
            SchemaData schema = extension.GetDataSourceSchema(Info(SchemaTypes.Schema, "SchemaName", "sales"), out error);
            // Tables is listed before Views.
            Assert.Equal(new[] { "Tables", "Views" }, schema.Data.Select(c => c.Name));

            SchemaData tables = extension.GetDataSourceSchema(Info(SchemaTypes.Category, "RootSchema", "sales", "CategoryName", "Tables"), out error);
            Assert.Equal(new[] { "customers", "orders" }, tables.Data.Select(t => t.Name));
            SchemaData views = extension.GetDataSourceSchema(Info(SchemaTypes.Category, "RootSchema", "sales", "CategoryName", "Views"), out error);
            Assert.Equal(new[] { "order_totals", "vip_customers" }, views.Data.Select(t => t.Name));

            SchemaData orders = extension.GetDataSourceSchema(Info(SchemaTypes.Table, "RootSchema", "sales", "TableName", "orders"), out error);
            Assert.True(Child(orders, "id").Field.IsPrimaryKey);
            Assert.True(Child(orders, "customer_id").Field.IsForeignKey);

            // A View request for order_totals returns its columns, which are sorted before
            // comparing.
            SchemaData matview = extension.GetDataSourceSchema(Info(SchemaTypes.View, "RootSchema", "sales", "TableName", "order_totals"), out error);
            Assert.Equal(SchemaTypes.View, matview.SchemaType);
            Assert.Equal(new[] { "customer_id", "total" }, matview.Data.Select(c => c.Name).OrderBy(n => n));
            Assert.Equal(string.Empty, error);
        }

        [Fact]
        public void GetDataSourceSchema_SearchFindsTablesAndViewsByPartOfTheName()
        {
            var extension = Server.Extension();
            // "ORDER" finds orders and order_totals but not customers, so search is by part of the
            // name and ignores case. Results come back as a tree above the schema, grouped into
            // Tables and Views.
            SchemaData found = extension.GetDataSourceSchema(Info(SchemaTypes.SearchResult, "FilterText", "ORDER"), out string error);
            SchemaData sales = Child(found, "sales");
            Assert.Equal("orders", Assert.Single(Child(sales, "Tables").Data).Name);
            Assert.Equal("order_totals", Assert.Single(Child(sales, "Views").Data).Name);

            // Mixed case and an underscore in the search text still match vip_customers.
            found = extension.GetDataSourceSchema(Info(SchemaTypes.SearchResult, "FilterText", "Vip_Cust"), out error);
            Assert.Equal("vip_customers", Assert.Single(Child(Child(found, "sales"), "Views").Data).Name);
        }

        [Fact]
        public void GetTableColumns_KeysTwoTablesByUniquePath()
        {
            var columns = Server.Extension().GetTableColumns(new List<SchemaDataInfo>
            {
                Info(SchemaTypes.Table, "RootSchema", "sales", "TableName", "orders", "UniquePath", "shop.sales.orders"),
                Info(SchemaTypes.Table, "RootSchema", "sales", "TableName", "customers", "UniquePath", "shop.sales.customers"),
            }, out string error);
            Assert.Equal(string.Empty, error);
            // Keys follow the order of the request list; 5 and 7 are the column counts of orders
            // and customers.
            Assert.Equal(new[] { "shop.sales.orders", "shop.sales.customers" }, columns.Keys);
            Assert.Equal(5, columns["shop.sales.orders"].Data.Count);
            Assert.Equal(7, columns["shop.sales.customers"].Data.Count);
        }

        [Fact]
        public void AmazonRedshift_ReadsTheTreeAndSearchesThroughTheCatalogViews()
        {
            // The provider name AmazonRedshift with the TEST_REDSHIFT connection string makes the
            // same PostgreSQLData class read Redshift's catalog.
            var extension = Server.Extension("AmazonRedshift", Server.Setting("TEST_REDSHIFT"));
            SchemaData tree = extension.GetDataSourceSchema(null, out string error);
            Assert.Equal(string.Empty, error);
            SchemaData tables = Child(Child(tree, "sales"), "Tables");
            Assert.Equal(new[] { "customers", "orders" }, tables.Data.Select(t => t.Name));
            Assert.True(Child(Child(tables, "orders"), "customer_id").Field.IsForeignKey);

            // "CUST" matches customers and vip_customers, one in each category.
            SchemaData found = extension.GetDataSourceSchema(Info(SchemaTypes.SearchResult, "FilterText", "CUST"), out error);
            SchemaData sales = Child(found, "sales");
            Assert.Equal("customers", Assert.Single(Child(sales, "Tables").Data).Name);
            Assert.Equal("vip_customers", Assert.Single(Child(sales, "Views").Data).Name);
        }
    }
}

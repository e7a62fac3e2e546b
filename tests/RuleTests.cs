/*
 * Checks two parts of the PostgreSQL data extension against a live server. The first is
 * ExpressionParser: its translated SQL is run through the extension and read back as text. The
 * second is PostgreSQLHelper's type mapping and value conversion, along with the filter SQL that
 * GetCommandText builds from a QueryBuilderDesignInfo. Evaluate and Errors wrap the parser so that
 * each assertion is one formula and its expected text or error list. Bad arguments come back as
 * collected messages, while malformed syntax throws. Each test builds a fresh extension through
 * Server.Extension, so command text set in one test is not seen by another.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BoldReports.Data;
using BoldReports.Data.PostgreSQL;
using Xunit;

namespace Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Translates a formula and evaluates the SQL it gives on the test server.
        /// </summary>
        private static string Evaluate(string formula)
        {
            var parser = new ExpressionParser();
            string sql = parser.ParseExpression(formula);
            // The parser collects argument errors instead of throwing, so this check must happen
            // before the SQL is sent; otherwise a bad translation would only show up as a server
            // error.
            Assert.Empty(parser.GetParserErrors());
            var extension = Server.Extension();
            // Casting the whole expression to text lets every assertion compare strings, whatever
            // type the SQL yields. The parentheses keep operators inside the translated SQL from
            // binding to the cast, so round(2.567, 2) comes back as "2.57".
            extension.Command.Text = "SELECT (" + sql + ")::text AS value";
            var table = (DataTable)extension.GetData(out string error);
            // GetData reports failure through the out string, and an empty string means success.
            // The translated SQL is added to the message so a failing assertion shows what was
            // sent.
            Assert.True(error == string.Empty, error + "\n" + sql);
            // Only the first row is read, because a SELECT without FROM yields exactly one row.
            return table.Rows[0]["value"].ToString();
        }

        /// <summary>
        /// Runs only the translation, never the server, and returns the messages the parser
        /// collected; an empty list means the formula was accepted.
        /// </summary>
        private static List<string> Errors(string formula)
        {
            var parser = new ExpressionParser();
            parser.ParseExpression(formula);
            return parser.GetParserErrors();
        }

        [Fact]
        public void ExpressionParser_DateFunctions()
        {
            Assert.Equal("2024-02-01 00:00:00", Evaluate("dateadd(day, 2, date '2024-01-30')"));
            Assert.Equal("2024-01-28 00:00:00", Evaluate("datesub(day, 2, date '2024-01-30')"));
            // The expected 9 is the first date minus the second: 10 March minus 1 March.
            Assert.Equal("9", Evaluate("datediff(day, '2024-03-10', '2024-03-01')"));
            Assert.Equal("2024", Evaluate("datepart('year', date '2024-03-10')"));
            Assert.Equal("2024|3|10", Evaluate("concat(year(date '2024-03-10'), '|', month(date '2024-03-10'), '|', day(date '2024-03-10'))"));
            // The month name is expected in lower case, and Trim removes any padding around it.
            Assert.Equal("march", Evaluate("datename('month', date '2024-03-10')").Trim());
            // Spaces are removed before comparing because joining two names keeps whatever padding
            // each carries.
            Assert.Equal("march2024", Evaluate("concat(datename('month', date '2024-03-10'), datename('year', date '2024-03-10'))").Replace(" ", string.Empty));
            // The expected value is the local date of the test process, formatted yyyy-MM-dd as
            // the text cast of a date prints it.
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), Evaluate("today()"));
            Assert.Equal("true", Evaluate("if(now() > date '2024-01-01', 'true', 'false')"));
            // The week part is rejected at translation time with a message; [d] is a column
            // reference that is never resolved, because Errors does not execute anything.
            Assert.Equal(new[] { "The provided DatePart is not supported" }, Errors("datepart('week', [d])"));
        }

        [Fact]
        public void ExpressionParser_NumberFunctions()
        {
            Assert.Equal("2", Evaluate("abs(-2)"));
            Assert.Equal("8", Evaluate("power(2, 3)"));
            Assert.Equal("2.57", Evaluate("round(2.567, 2)"));
            Assert.Equal("4", Evaluate("sqrt(16)"));
            Assert.Equal("-1", Evaluate("sign(-3)"));
            // pi() alone prints many digits, so round brings it to 3 for an exact text comparison.
            Assert.Equal("3", Evaluate("round(pi())"));
            // Each of these functions is 0 at 0, so the rounded sum is 0.
            Assert.Equal("0", Evaluate("round(asin(0) + sin(0) + atan(0) + tan(0))"));
            // sqrt takes one argument; a second one makes the parser report this message instead
            // of producing SQL.
            Assert.Equal(new[] { "Invalid Arguments in sqrt Expression" }, Errors("sqrt(1, 2)"));
        }

        [Fact]
        public void ExpressionParser_StringFunctions()
        {
            Assert.Equal("5", Evaluate("len('hello')"));
            // Positions start at 1: start 2 with length 3 on "hello" gives "ell".
            Assert.Equal("ell", Evaluate("substr('hello', 2, 3)"));
            Assert.Equal("he|lo", Evaluate("concat(left('hello', 2), '|', right('hello', 2))"));
            Assert.Equal("ABC|abc", Evaluate("concat(upper('abc'), '|', lower('ABC'))"));
            Assert.Equal("[a]", Evaluate("concat('[', ltrim(rtrim('  a  ')), ']')"));
            // The middle value is false because "hello" does not start with "ell"; booleans are
            // rendered as true and false inside concat.
            Assert.Equal("true|false|true", Evaluate("concat(contains('hello', 'ell'), '|', startswith('hello', 'ell'), '|', endswith('hello', 'llo'))"));
            Assert.Equal("A", Evaluate("char(65)"));
            // concat needs at least two arguments; a single one is reported as invalid.
            Assert.Equal(new[] { "Invalid Arguments in concat Expression" }, Errors("concat('a')"));
        }

        [Fact]
        public void ExpressionParser_ConditionalFunctions()
        {
            Assert.Equal("yes", Evaluate("if(1 > 0, 'yes', 'no')"));
            Assert.Equal("x", Evaluate("ifnull(NULL, 'x')"));
            Assert.Equal("true|false", Evaluate("concat(isnull(NULL), '|', isnotnull(NULL))"));
            Assert.Equal("inner", Evaluate("if(1 = 1, if(abs(-1) = 1, 'inner', 'no'), 'outer')"));
            // isnull's result is compared with the string 'true', and the expected "none" shows
            // that PostgreSQL treats the boolean as equal to that literal.
            Assert.Equal("none|true", Evaluate("concat(if(isnull(NULL) = 'true', 'none', 'some'), '|', if(1 = 1, isnotnull(1), 'no'))"));
            // Only the prefix is checked, so the function name in the message can vary;
            // Assert.Single also requires that exactly one error is reported.
            Assert.StartsWith("Invalid Arguments in", Assert.Single(Errors("if(1, 2)")));
            // An unclosed parenthesis is a syntax failure that ParseExpression throws rather than
            // collects; Assert.Throws demands exactly Exception, not a subclass.
            Assert.Throws<Exception>(() => new ExpressionParser().ParseExpression("abs(1"));
        }

        [Fact]
        public void PostgreSQLHelper_MapsTypeNamesToDotNetTypes()
        {
            // Keys are PostgreSQL type names as catalogs print them, including the quoted "char"
            // and an upper-case TEXT. Both text and json are expected to map to object.
            var expected = new Dictionary<string, Type>
            {
                ["\"char\""] = typeof(string), ["char"] = typeof(string), ["character varying"] = typeof(string), ["name"] = typeof(string),
                ["smallint"] = typeof(short), ["int"] = typeof(int), ["serial"] = typeof(int), ["bigint"] = typeof(long),
                ["real"] = typeof(float), ["float"] = typeof(double), ["double"] = typeof(double), ["numeric"] = typeof(decimal), ["decimal"] = typeof(decimal),
                ["date"] = typeof(DateTime), ["timestamp without time zone"] = typeof(DateTime),
                ["timestamp with time zone"] = typeof(DateTimeOffset), ["timestamp"] = typeof(DateTime),
                ["boolean"] = typeof(bool), ["uuid"] = typeof(Guid), ["TEXT"] = typeof(object), ["json"] = typeof(object),
            };
            foreach (var pair in expected)
            {
                // Each name passes through getPostgreSQLEnum and then GetDataType, so both steps
                // are covered together; the key is the assertion message, so a failure names the
                // type.
                Assert.True(pair.Value == PostgreSQLHelper.GetDataType(PostgreSQLHelper.getPostgreSQLEnum(pair.Key)), pair.Key);
            }
        }

        [Fact]
        public void PostgreSQLHelper_ConvertsTextToTheNamedType()
        {
            // The first argument is a CLR type's full name. The value may be text or, as in the
            // Int32 case, a boxed long that is narrowed to int.
            Assert.Equal((short)7, PostgreSQLHelper.converDataType("System.Int16", "7"));
            Assert.Equal(7, PostgreSQLHelper.converDataType("System.Int32", 7L));
            Assert.Equal(7L, PostgreSQLHelper.converDataType("System.Int64", "7"));
            Assert.Equal(1.5m, PostgreSQLHelper.converDataType("System.Decimal", "1.5"));
            Assert.Equal(1.5, PostgreSQLHelper.converDataType("System.Double", "1.5"));
            Assert.Equal(1.5f, PostgreSQLHelper.converDataType("System.Single", "1.5"));
            Assert.Equal(true, PostgreSQLHelper.converDataType("System.Boolean", "True"));
            Assert.Equal(new DateTime(2024, 3, 10), PostgreSQLHelper.converDataType("System.DateTime", "2024-03-10"));
            Assert.Equal(new DateTimeOffset(2024, 3, 10, 8, 0, 0, TimeSpan.Zero), PostgreSQLHelper.converDataType("System.DateTimeOffset", "2024-03-10T08:00:00Z"));
            // Spaces around a Guid are tolerated, while a blank or unparsable string yields null
            // instead of throwing.
            Assert.Equal(Guid.Parse("a0eebc99-9c0b-4ef8-bb6d-6bb9bd380a11"), PostgreSQLHelper.converDataType("System.Guid", " a0eebc99-9c0b-4ef8-bb6d-6bb9bd380a11 "));
            Assert.Null(PostgreSQLHelper.converDataType("System.Guid", " "));
            Assert.Null(PostgreSQLHelper.converDataType("System.Guid", "not a guid"));
            var value = new object();
            // For System.Object the very same instance comes back.
            Assert.Same(value, PostgreSQLHelper.converDataType("System.Object", value));
            // Unlike Guid, bad Int32 text raises FormatException.
            Assert.Throws<FormatException>(() => PostgreSQLHelper.converDataType("System.Int32", "x"));
            Assert.Throws<NullReferenceException>(() => PostgreSQLHelper.converDataType("System.String", null));
        }

        [Fact]
        public void Filters_OfEachDataType_SelectTheRightRows()
        {
            var extension = Server.Extension();
            // Builds a one-table design that selects only id and applies a single filter, then
            // runs the generated SQL and returns the ids as strings. value2 is the upper bound for
            // Between and, for booleans, a second accepted value.
            List<string> Ids(string table, string column, string dataType, string op, object value1, object value2 = null)
            {
                var design = new QueryBuilderDesignInfo
                {
                    Tables = new List<QueryTable>
                    {
                        new QueryTable { Name = table, TableInfo = Server.Table("sales", table), Columns = new List<QueryColumn> { new QueryColumn { Name = "id", IsSelected = true } } },
                    },
                    Filters = new List<QueryFilter>
                    {
                        new QueryFilter { Name = column, TableInfo = Server.Table("sales", table), DataType = dataType, Operator = op, Value = new FilterValue { Value1 = value1, Value2 = value2 } },
                    },
                };
                // ORDER BY 1 sorts by the only selected column, so the expected id lists can be
                // compared in order.
                extension.Command.Text = extension.GetCommandText(design, out string error) + " ORDER BY 1";
                var rows = (DataTable)extension.GetData(out error);
                Assert.True(error == string.Empty, error + "\n" + extension.Command.Text);
                return rows.Rows.Cast<DataRow>().Select(r => r["id"].ToString()).ToList();
            }

            Assert.Equal(new[] { "1", "2" }, Ids("orders", "amount", "System.Decimal", "Between", "10", "20"));
            Assert.Equal(new[] { "4" }, Ids("orders", "customer_id", "System.Int32", ">", "2"));
            Assert.Equal(new[] { "1" }, Ids("customers", "vip", "System.Boolean", "=", "True"));
            // The value "NULL" on a boolean column selects rows whose vip is null.
            Assert.Equal(new[] { "3" }, Ids("customers", "vip", "System.Boolean", "=", "NULL"));
            // Two boolean values are alternatives: null or false gives customers 2 and 3.
            Assert.Equal(new[] { "2", "3" }, Ids("customers", "vip", "System.Boolean", "=", "NULL", "False"));
            Assert.Equal(new[] { "1", "2" }, Ids("customers", "vip", "System.Boolean", "=", "True", "False"));
            Assert.Equal(new[] { "2" }, Ids("customers", "name", "System.String", "Starts With", "Bo"));
            Assert.Equal(new[] { "3" }, Ids("customers", "name", "System.String", "Ends With", "en"));
            Assert.Equal(new[] { "1", "2" }, Ids("customers", "city", "System.String", "Contains", "ari"));
            Assert.Equal(new[] { "3" }, Ids("customers", "city", "System.String", "Not Contains", "ari"));
            Assert.Equal(new[] { "1" }, Ids("customers", "name", "System.String", "=", "Anna"));
            // All three customers match Like with "A", so this operator does more than an exact
            // comparison.
            Assert.Equal(new[] { "1", "2", "3" }, Ids("customers", "name", "System.String", "Like", "A"));
            Assert.Equal(new[] { "2" }, Ids("customers", "token", "System.Guid", "=", "b1eebc99-9c0b-4ef8-bb6d-6bb9bd380a22"));
            // Guid filters compare the text form, and the upper-case A0EE still matches id 1, so
            // the prefix match ignores case.
            Assert.Equal(new[] { "1" }, Ids("customers", "token", "System.Guid", "Starts With", "A0EE"));
            Assert.Equal(new[] { "1", "2" }, Ids("customers", "token", "System.Guid", "Contains", "9c0b"));
            Assert.Equal(new[] { "2" }, Ids("customers", "joined", "System.DateTime", ">", "2023-03-01"));
            // Between on a timestamp-with-zone column takes ISO 8601 strings with a Z offset as
            // both bounds.
            Assert.Equal(new[] { "2", "3" }, Ids("orders", "placed", "System.DateTimeOffset", "Between", "2024-04-01T00:00:00Z", "2024-06-01T00:00:00Z"));
        }
    }
}

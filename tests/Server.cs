/*
 * Builds the objects the tests share. Setting reads a connection value from the environment.
 * Extension assembles a fresh PostgreSQLData with connection properties, a command and an optional
 * logger. Table makes the schema-then-table path a query design uses, and Logger records error
 * messages so tests can check what the extension logged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BoldReports.Data;
using BoldReports.Data.PostgreSQL;
using BoldReports.Web;

namespace Tests
{
    /// <summary>
    /// The test servers that tests/run starts, and the objects the host hands to an extension.
    /// </summary>
    internal static class Server
    {
        public static string Setting(string name = "TEST_POSTGRESQL")
        {
            // The ?? throw makes a missing variable fail at first use, naming the variable.
            return Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException(name + " is not set: run the tests with tests/run");
        }

        /// <summary>
        /// The connection string defaults to TEST_POSTGRESQL, and CustomProperties starts as an
        /// empty dictionary that tests may add to.
        /// </summary>
        public static PostgreSQLData Extension(string provider = "PostgreSQL", string connectionString = null, Logger logger = null)
        {
            return new PostgreSQLData
            {
                Helper = new ExtensionHelper { Logger = logger },
                ConnectionProperties = new ConnectionProperties
                {
                    DataProvider = provider,
                    ConnectionString = connectionString ?? Setting(),
                    UserName = "postgres",
                    Password = string.Empty,
                    CustomProperties = new Dictionary<string, string>(),
                },
                Command = new Command { Text = string.Empty, CommandType = CommandType.Text, Timeout = 30 },
            };
        }

        /// <summary>
        /// Order matters: the schema entry comes first, then the table entry with the given type.
        /// </summary>
        public static List<TableInfo> Table(string schema, string table, SchemaTypes type = SchemaTypes.TABLENAME)
        {
            return new List<TableInfo>
            {
                new TableInfo { Name = schema, SchemaTypes = SchemaTypes.SCHEMANAME },
                new TableInfo { Name = table, SchemaTypes = type },
            };
        }
    }

    internal class Logger : IReportLogger
    {
        public List<string> Messages { get; } = new List<string>();

        /// <summary>
        /// Only the message text is kept; the exception, method and error type are dropped.
        /// </summary>
        public void LogError(string message, Exception exception, MethodBase methodType, ErrorType errorType)
        {
            this.Messages.Add(message);
        }
    }
}

// Plays the report host's part: reads one request, creates the data extension named by its
// DataProvider, hands in what the host would, calls one method and prints what came back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BoldReports.Data;
using BoldReports.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Example
{
    public class Request
    {
        public ConnectionProperties ConnectionProperties { get; set; }

        public Command Command { get; set; }

        public Dictionary<string, object> CustomProperties { get; set; }

        public string Method { get; set; }

        public List<JToken> Arguments { get; set; }
    }

    public class ConsoleLogger : IReportLogger
    {
        public void LogError(string message, Exception exception, MethodBase methodType, ErrorType errorType)
        {
            Console.Error.WriteLine($"{errorType} error in {methodType?.Name}: {message}");
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exit code 2 is used only when no extension can be called (a wrong argument count or
            // an unknown provider). Every call that is made exits 0, even when the extension
            // reports an error, so callers must read the printed Error field.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- request.json");
                return 2;
            }

            Request request = JsonConvert.DeserializeObject<Request>(File.ReadAllText(args[0]));
            // The data extension assembly is loaded by its name, so it must be resolvable from
            // this program's dependencies. The first type carrying any ExtensionConfig attribute
            // whose Name equals the request's DataProvider is chosen. The attribute allows several
            // per class, so one type can answer to more than one provider name.
            Assembly assembly = Assembly.Load(new AssemblyName("PostgreSQL"));
            Type type = assembly.GetTypes().FirstOrDefault(t => t.GetCustomAttributes<ExtensionConfigAttribute>().Any(c => c.Name == request.ConnectionProperties?.DataProvider));
            if (type == null)
            {
                Console.Error.WriteLine($"no data extension named {request.ConnectionProperties?.DataProvider}");
                return 2;
            }

            // The chosen type needs a public parameterless constructor, because the host's own
            // setup is done afterwards through the interface's setters.
            IDataExtension extension = (IDataExtension)Activator.CreateInstance(type);
            // The helper and its logger go in before any method call, so the extension's error
            // logging reaches stderr and stdout stays pure JSON.
            extension.Helper = new ExtensionHelper { Logger = new ConsoleLogger() };
            extension.ConnectionProperties = request.ConnectionProperties;
            // When the request has no command, an empty text command is supplied, so the extension
            // never sees a null Command.
            extension.Command = request.Command ?? new Command { Text = string.Empty, CommandType = CommandType.Text };
            // Values are copied into the dictionary the extension already holds, so its
            // constructor must have created one; a null dictionary throws here, before the try
            // block. A key the extension set by default is overwritten by the request's value.
            foreach (KeyValuePair<string, object> property in request.CustomProperties ?? new Dictionary<string, object>())
            {
                extension.CustomProperties[property.Key] = property.Value;
            }

            List<JToken> arguments = request.Arguments ?? new List<JToken>();
            // A missing argument becomes default(T): null for the model types and 0 for the longs.
            // For example, GetDataOnDemand with Arguments [5] is called with batchStartRowNumber 5
            // and maxRowsPerBatch 0.
            T Argument<T>(int index) => index < arguments.Count ? arguments[index].ToObject<T>() : default(T);

            object result = null;
            string error = null;
            try
            {
                // Arguments are converted only inside the chosen case, so each JToken is read as
                // that method's parameter type. A name that matches no case yields a null Result
                // and an error message.
                switch (request.Method)
                {
                    case "TestConnection":
                        result = extension.TestConnection(out error);
                        break;
                    case "GetDatabases":
                        result = extension.GetDatabases(out error);
                        break;
                    case "GetDataSourceSchema":
                        result = extension.GetDataSourceSchema(Argument<SchemaDataInfo>(0), out error);
                        break;
                    case "GetTableColumns":
                        result = extension.GetTableColumns(Argument<List<SchemaDataInfo>>(0), out error);
                        break;
                    case "GetCommandText":
                        result = extension.GetCommandText(Argument<QueryBuilderDesignInfo>(0), out error);
                        break;
                    case "ValidateAutoJoin":
                        result = extension.ValidateAutoJoin(Argument<List<string>>(0), out error);
                        break;
                    case "ValidateTableRelations":
                        result = extension.ValidateTableRelations(Argument<List<Joiner>>(0), out error);
                        break;
                    case "RemoveQueryTable":
                        result = extension.RemoveQueryTable(Argument<QueryJoinerInfo>(0), out error);
                        break;
                    case "GetDesignerState":
                        result = extension.GetDesignerState(out error);
                        break;
                    case "GetData":
                        result = extension.GetData(out error);
                        break;
                    case "GetQuerySchema":
                        result = extension.GetQuerySchema(out error);
                        break;
                    case "GenerateQuery":
                        // GenerateQuery has no error out parameter, so Error stays null unless it
                        // throws.
                        result = extension.GenerateQuery(Argument<QueryBuilderModel>(0));
                        break;
                    case "GetDataOnDemand":
                        result = extension.GetDataOnDemand(out error, Argument<long>(0), Argument<long>(1));
                        break;
                    default:
                        error = $"unknown method {request.Method}";
                        break;
                }
            }
            catch (Exception exception)
            {
                // Only the message is kept; an exception thrown by a method or by an argument
                // conversion replaces any error text already set.
                error = exception.Message;
            }

            // StringEnumConverter prints enum values such as SchemaType by name instead of by
            // number. Newtonsoft's built-in converter writes a returned DataTable as an array of
            // row objects.
            JsonSerializerSettings settings = new JsonSerializerSettings { Formatting = Formatting.Indented };
            settings.Converters.Add(new StringEnumConverter());
            Console.WriteLine(JsonConvert.SerializeObject(new { Result = result, Error = error }, settings));
            return 0;
        }
    }
}

/*
 * Turns a PostgreSQL data type name into a PostgreSQLTypes member, maps that member to a .NET
 * Type, and parses values into the type whose full name is given. The three static methods share
 * no state. A caller can chain getPostgreSQLEnum, then GetDataType, then pass the resulting Type's
 * FullName to converDataType. A name that is not listed becomes UnSupported, which GetDataType
 * turns into object; converDataType then returns the value unchanged for "System.Object".
 */
using System;
using Npgsql;
using NpgsqlTypes;
using System.Data.Common;
using BoldReports.Web.ReportDesigner;

namespace BoldReports.Data.PostgreSQL
{
    public class PostgreSQLHelper
    {
        /// <summary>
        /// Several PostgreSQL aliases collapse onto one CLR type, and each serial type gets the
        /// same integer width as its base type. Any member without a case, including UnSupported,
        /// falls to the default and yields typeof(object).
        /// </summary>
        public static Type GetDataType(PostgreSQLTypes type)
        {
            switch (type)
            {
                case PostgreSQLTypes.Char:
                case PostgreSQLTypes.Character:
                case PostgreSQLTypes.CharacterVarying:
                case PostgreSQLTypes.Text:
                case PostgreSQLTypes.Name:
                case PostgreSQLTypes.Varchar:
                case PostgreSQLTypes.ExternalChar:
                    return typeof(string);
                case PostgreSQLTypes.SmallInt:
                case PostgreSQLTypes.SmallSerial:
                    return typeof(Int16);
                case PostgreSQLTypes.Int:
                case PostgreSQLTypes.Serial:
                    return typeof(Int32);
                case PostgreSQLTypes.BigInt:
                case PostgreSQLTypes.BigSerial:
                    return typeof(Int64);
                case PostgreSQLTypes.Real:
                    return typeof(float);
                // Plain "float" is double precision in PostgreSQL.
                case PostgreSQLTypes.Float:
                case PostgreSQLTypes.DoublePrecision:
                    return typeof(double);
                case PostgreSQLTypes.Numeric:
                case PostgreSQLTypes.Decimal:
                    return typeof(decimal);
                // Date and both timestamp forms without a zone become DateTime. Only the two "with
                // time zone" members below carry an offset, as DateTimeOffset.
                case PostgreSQLTypes.Date:
                case PostgreSQLTypes.TimeStampWithoutTimeZone:
                // Plain "timestamp" is "timestamp without time zone" in PostgreSQL.
                case PostgreSQLTypes.TimeStamp:
                    return typeof(DateTime);
                case PostgreSQLTypes.TimeStampWithTimeZone:
                case PostgreSQLTypes.TimeWithTimeZone:
                    return typeof(DateTimeOffset);
                case PostgreSQLTypes.Boolean:
                    return typeof(bool);
                case PostgreSQLTypes.UUID:
                    return typeof(Guid);
                default:
                    return typeof(object);
            }
        }

        /// <summary>
        /// The type argument is matched against Type.FullName strings such as "System.Int32". Every
        /// branch except Guid calls value.ToString() first, so a null value throws
        /// NullReferenceException there. Text that does not parse throws FormatException. For
        /// example, ("System.Int32", "42") returns the boxed int 42.
        /// </summary>
        public static object converDataType(string type ,object value) {

            switch (type) {
                case "System.String":
                    return value.ToString();
                case "System.Int16":
                    return Int16.Parse(value.ToString());
                case "System.Int32":
                    return Int32.Parse(value.ToString());
                case "System.Int64":
                    return Int64.Parse(value.ToString());
                case "System.Single":
                    return float.Parse(value.ToString());
                case "System.Double":
                    return double.Parse(value.ToString());
                case "System.Decimal":
                    return decimal.Parse(value.ToString());
                case "System.Boolean":
                    return bool.Parse(value.ToString());
                case "System.DateTime":
                    return DateTime.Parse(value.ToString());
                case "System.DateTimeOffset":
                    return DateTimeOffset.Parse(value.ToString());
                case "System.Guid":
                    // The Guid branch never throws. A null, empty or whitespace value returns
                    // null, and so does text that still fails to parse after trimming. Surrounding
                    // spaces are removed before parsing.
                    string guid = value?.ToString()?.Trim();
                    if (string.IsNullOrWhiteSpace(guid)) return null;
                    return Guid.TryParse(guid, out Guid result) ? result : (Guid?)null; 
                // Type names with no case here, such as "System.Object" or "System.Byte[]", pass
                // the value through as given.
                default:
                    return value;
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive. "INTEGER" or "varchar(50)" has no case, so it
        /// reaches the UnSupported return at the end.
        /// </summary>
        public static PostgreSQLTypes getPostgreSQLEnum(string datatype)
        {
            switch (datatype)
            {
                // The case label is the string with embedded double quotes, i.e. the quoted char
                // type. Unquoted char maps to ExternalChar instead, and GetDataType gives string
                // for both.
                case "\"char\"":
                    return PostgreSQLTypes.Char;
                case "character":
                    return PostgreSQLTypes.Character;
                case "character varying":
                    return PostgreSQLTypes.CharacterVarying;
                case "text":
                    return PostgreSQLTypes.Text;
                case "varchar":
                    return PostgreSQLTypes.Varchar;
                case "char":
                    return PostgreSQLTypes.ExternalChar;
                case "name":
                    return PostgreSQLTypes.Name;
                case "smallint":
                    return PostgreSQLTypes.SmallInt;
                // "integer" and "int" share one member, as do "double precision" and "double"
                // further down.
                case "integer":
                case "int":
                    return PostgreSQLTypes.Int;
                case "bigint":
                    return PostgreSQLTypes.BigInt;
                case "numeric":
                    return PostgreSQLTypes.Numeric;
                case "real":
                    return PostgreSQLTypes.Real;
                case "float":
                    return PostgreSQLTypes.Float;
                case "double precision":
                case "double":
                    return PostgreSQLTypes.DoublePrecision;
                case "smallserial":
                    return PostgreSQLTypes.SmallSerial;
                case "serial":
                    return PostgreSQLTypes.Serial;
                case "bigserial":
                    return PostgreSQLTypes.BigSerial;
                case "decimal":
                    return PostgreSQLTypes.Decimal;
                case "date":
                    return PostgreSQLTypes.Date;
                case "timestamp without time zone":
                    return PostgreSQLTypes.TimeStampWithoutTimeZone;
                case "timestamp with time zone":
                    return PostgreSQLTypes.TimeStampWithTimeZone;
                // Bare "timestamp" gets its own member, but GetDataType treats it the same as
                // timestamp without time zone.
                case "timestamp":
                    return PostgreSQLTypes.TimeStamp;
                case "boolean":
                    return PostgreSQLTypes.Boolean;
                case "uuid":
                    return PostgreSQLTypes.UUID;
            }
            return PostgreSQLTypes.UnSupported;
        }
    }
}

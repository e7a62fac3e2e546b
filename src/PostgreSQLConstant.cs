/*
 * Holds string constants: PostgreSQL column type names as PostgreSQL spells them, and the full
 * names of the matching .NET types. Nothing here computes anything.
 */
namespace BoldReports.Data.PostgreSQL
{
    internal class PostgreSQLConstant
    {
        /// <summary>
        /// The quoted form names PostgreSQL's single-byte "char" type, which differs from the
        /// unquoted char in ExternalChar, a short form of character(1).
        /// </summary>
        public const string Char = "\"char\"";
        public const string Character = "character";
        public const string CharacterVarying = "character varying";
        public const string Text = "text";
        public const string Name = "name";
        public const string Varchar = "varchar";
        public const string ExternalChar = "char";

        public const string SmallInt = "smallint";
        public const string Int = "integer";
        public const string ExternalInt = "int";
        public const string BigInt = "bigint";
        public const string Numeric = "numeric";
        public const string Real = "real";
        public const string Float = "float";
        public const string DoublePrecision = "double precision";
        public const string SmallSerial = "smallserial";
        public const string Serial = "serial";
        public const string BigSerial = "bigserial";
        public const string Double = "double";
        public const string Decimal = "decimal";

        public const string Date = "date";
        /// <summary>
        /// Both long timestamp spellings and the short form timestamp are kept as separate values,
        /// as are integer and int.
        /// </summary>
        public const string TimeStampWithoutTimeZone = "timestamp without time zone";
        public const string TimeStampWithTimeZone = "timestamp with time zone";
        public const string TimeStamp = "timestamp";

        public const string Boolean = "boolean";
        public const string UUID = "uuid";
        public const string UnSupported = "unsupported";
    }

    /// <summary>
    /// Full .NET type names in the form Type.FullName gives, for example System.Int32 for int.
    /// </summary>
    internal class CSharpDataTypeConstant
    {
        public const string String = "System.String";
        public const string Int16 = "System.Int16";
        public const string Int32 = "System.Int32";
        public const string Int64 = "System.Int64";
        public const string Single = "System.Single";
        public const string Double = "System.Double";
        public const string Decimal = "System.Decimal";
        public const string Boolean = "System.Boolean";
        public const string DateTime = "System.DateTime";
        public const string DateTimeOffset = "System.DateTimeOffset";
        public const string Guid = "System.Guid";
    }
}

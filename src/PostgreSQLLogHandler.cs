using BoldReports.Web;
using BoldReports.Web.ReportDesigner;
using System;
using System.Reflection;

namespace BoldReports.Data.PostgreSQL
{
    /// <summary>
    /// This class handles the Error logging
    /// </summary>
    internal class PostgreSQLLogHandler
    {
        /// <summary>
        /// This method passes the error on to the report designer helper for logging.
        /// </summary>
        /// <param name="logger">IReportLogger object to log exceptions.</param>
        /// <param name="message">message.</param>
        /// <param name="exception">exception.</param>
        /// <param name="methodType">type.</param>
        /// <param name="errorType">errorType</param>
        public static void LogError(IReportLogger logger, string message, Exception exception, MethodBase methodType, ErrorType errorType)
        {
            // Adds nothing of its own. All five arguments go unchanged to
            // ReportDesignerHelper.LogError.
            ReportDesignerHelper.LogError(logger, message, exception, methodType, errorType);
        }
    }
}

// Stand-in for the host's web layer: the helper it hands to an extension, the logger behind it,
// the designer helper that forwards errors to that logger, the expression events, and the
// report definition's data source and data set.
using System;
using System.Reflection;

namespace BoldReports.Web
{
    public enum ErrorType
    {
        Report,
    }

    public interface IReportLogger
    {
        void LogError(string message, Exception exception, MethodBase methodType, ErrorType errorType);
    }

    public class ExtensionHelper
    {
        public IReportLogger Logger { get; set; }
    }

    public delegate object ParseExpressionEventHandler(object sender, EventArgs e);

    public delegate object EvaluateExpressionEventHandler(object sender, EventArgs e);
}

namespace BoldReports.Web.ReportDesigner
{
    public static class ReportDesignerHelper
    {
        public static void LogError(IReportLogger logger, string message, Exception exception, MethodBase methodType, ErrorType errorType)
        {
            logger?.LogError(message, exception, methodType, errorType);
        }
    }
}

namespace BoldReports.RDL.DOM
{
    public class DataSource
    {
    }

    public class DataSet
    {
    }
}

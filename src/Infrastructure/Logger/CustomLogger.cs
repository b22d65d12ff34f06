/*
 * Each public method picks a LogType and calls Write, which opens its own SQL connection per entry
 * and inserts one row with the message, the request URL and the local time.
 */
using System;
using System.Net.Http;
using System.Text;
using Dapper;
using LanriZa.Infrastructure.Configuration;
using SqlConnection = SqlClient.SqlConnection;

namespace LanriZa.Infrastructure.Logger
{
    /// <summary>
    /// Writes log entries to the Log table of the log database.
    /// </summary>
    public class CustomLogger : ICustomLogger
    {
        /// <summary>
        /// With no request given, the Url column is stored as null.
        /// </summary>
        public void LogException(string message) => Write(LogType.ExceptionLog, message, null);

        public void LogException(Exception exception, HttpRequestMessage request = null) =>
            Write(LogType.ExceptionLog, GetDetailedExceptionInfo(exception), request);

        public void LogAction(string message, HttpRequestMessage request = null) => Write(LogType.TraceLog, message, request);

        public void LocClientError(string message, HttpRequestMessage request = null) =>
            Write(LogType.ClientExceptionLog, message, request);

        public string GetDetailedExceptionInfo(Exception ex)
        {
            var info = new StringBuilder();
            // Walks the inner-exception chain outermost first, so an exception with one inner
            // exception gives two lines of type and message, each followed by its stack trace.
            for (var current = ex; current != null; current = current.InnerException)
                info.AppendLine(current.GetType().FullName + ": " + current.Message).AppendLine(current.StackTrace);
            return info.ToString();
        }

        private static void Write(LogType type, string message, HttpRequestMessage request)
        {
            using (var connection = new SqlConnection(ConfigurationProvider.Configuration.LogDbConnectionString))
            {
                // Url is null when the request or its RequestUri is null.
                connection.Execute(
                    "insert into Log (LogType, Message, Url, CreateDate) values (@Type, @Message, @Url, @Date)",
                    new { Type = (int)type, Message = message, Url = request?.RequestUri?.ToString(), Date = DateTime.Now });
            }
        }
    }
}

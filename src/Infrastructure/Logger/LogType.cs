/*
 * Kinds of log entries, numbered from 1 in declaration order.
 */
namespace LanriZa.Infrastructure.Logger
{
    public enum LogType
    {
        ExceptionLog = 1,
        TraceLog,
        ClientExceptionLog
    }
}

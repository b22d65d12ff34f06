/*
 * Logging contract for exceptions, actions and client errors, where the request argument is
 * optional and defaults to null. One method returns detailed text for an exception.
 */
using System;
using System.Net.Http;

namespace LanriZa.Infrastructure.Logger
{
    public interface ICustomLogger
    {
        void LogException(string message);

        void LogException(Exception exception, HttpRequestMessage request = null);

        void LogAction(string message, HttpRequestMessage request = null);

        void LocClientError(string message, HttpRequestMessage request = null);

        string GetDetailedExceptionInfo(Exception ex);
    }
}

// Stand-in for the agent SDK's logging: one console log writing a line per call to standard error.
using System;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging.Models;

namespace Torritix.GalveVex.Sdk.Common.Utilities.Logging.Models
{
    public enum LogLevel
    {
        Verbose,
        Debug,
        Info,
        Error
    }
}

namespace Torritix.GalveVex.Sdk.Common.Utilities.Logging
{
    public interface IDtpLog
    {
        IDtpLog Verbose(string message);
        IDtpLog Debug(string message);
        IDtpLog Debug(Exception exception, string message);
        IDtpLog Info(string message);
        IDtpLog Error(string message);
        IDtpLog Error(Exception exception);
    }

    public class ConsoleDtpLog : IDtpLog
    {
        private readonly string _logId;

        public ConsoleDtpLog(string logId)
        {
            _logId = logId;
        }

        public IDtpLog Verbose(string message) => Write(LogLevel.Verbose, message);
        public IDtpLog Debug(string message) => Write(LogLevel.Debug, message);
        public IDtpLog Debug(Exception exception, string message) => Write(LogLevel.Debug, $"{message} {exception}");
        public IDtpLog Info(string message) => Write(LogLevel.Info, message);
        public IDtpLog Error(string message) => Write(LogLevel.Error, message);
        public IDtpLog Error(Exception exception) => Write(LogLevel.Error, exception.ToString());

        private IDtpLog Write(LogLevel level, string message)
        {
            Console.Error.WriteLine($"{level} [{_logId}] {message}");
            return this;
        }
    }
}

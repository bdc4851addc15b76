using System;

namespace QuareFen.Core.Contracts.Interfaces
{
    /// <summary>
    /// The library's caller hands in its logger.
    /// </summary>
    public interface ILogger
    {
        void LogInfo(string message);
        void LogWarn(string message);
        void LogError(string message);
        void LogError(string message, Exception exception);
    }
}

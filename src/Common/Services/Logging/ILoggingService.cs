/*
 * Declares the logging calls, each naming an originator, and a call that sets a new project path.
 */
using System;

namespace Maps.Common.Services.Logging
{
    public enum Originator
    {
        Internal
    }

    public interface ILoggingService
    {
        void LogInfo(string message, Originator originator);
        void LogWarning(string message, Originator originator);
        void LogError(string message, Originator originator, Exception? exception);
        void SetNewProjectPath(string path);
    }
}

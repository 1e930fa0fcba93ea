/*
 * Appends each log call as one line to a file in the current log folder, creating the folder when
 * needed; one lock orders writes and folder changes.
 */
using System;
using System.IO;
using Maps.Common.Services.Logging;

namespace Maps.LoggingService.Loggers
{
    // Appends a line per call to ImagePyramidService.log in the log folder.
    public class FileLoggingService : ILoggingService
    {
        private const string LogFileName = "ImagePyramidService.log";
        private readonly object syncObject = new object();
        private string logFolder;

        public FileLoggingService(string logFolder)
        {
            this.logFolder = logFolder;
        }

        public void LogInfo(string message, Originator originator) => Write("Info", message, originator, null);

        public void LogWarning(string message, Originator originator) => Write("Warning", message, originator, null);

        public void LogError(string message, Originator originator, Exception? exception) => Write("Error", message, originator, exception);

        public void SetNewProjectPath(string path)
        {
            // The lock makes the change wait for a write in progress; later writes go to the new
            // folder.
            lock (syncObject)
                logFolder = path;
        }

        private void Write(string level, string message, Originator originator, Exception? exception)
        {
            lock (syncObject)
            {
                Directory.CreateDirectory(logFolder);
                // Each line holds a round-trip local timestamp, level, originator, message and the
                // exception's text, empty when none is given.
                File.AppendAllText(Path.Combine(logFolder, LogFileName),
                    $"{DateTime.Now:O} {level} {originator}: {message} {exception}{Environment.NewLine}");
            }
        }
    }
}

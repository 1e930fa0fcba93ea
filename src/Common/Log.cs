/*
 * Static helpers that pass info, warning and error messages to the logging service obtained from
 * MapsServices, tagging each with Originator.Internal and passing an optional exception with
 * errors.
 */
using System;
using System.Runtime.CompilerServices;
using Maps.Common.Services;
using Maps.Common.Services.Logging;

namespace ImagePyramid.Service.Properties
{
    static class Log
    {
        /// <summary>
        /// Resolved again on every access instead of being stored, so each log call looks the
        /// service up at the moment it is made.
        /// </summary>
        static ILoggingService loggingService
        {
            get
            {
                return MapsServices.GetService<ILoggingService>();
            }
        }
        
        public static void Info(string logMessage)
        {
            loggingService.LogInfo(logMessage, Originator.Internal);
        }

        public static void Warning(string logMessage)
        {
            loggingService.LogWarning(logMessage, Originator.Internal);
        }

        public static void Error(string logMessage, Exception? exception = null)
        {
            loggingService.LogError(logMessage, Originator.Internal, exception);
        }
    }
}

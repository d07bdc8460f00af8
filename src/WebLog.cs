/*
 * Adapts the application's ILogger interface to NLog. It uses one logger named after this class
 * and maps each EventLevel onto the matching NLog method.
 */
using IXVEVO.Displays.Log;

using NLog;

using System;
using System.Diagnostics.Tracing;

namespace IXVEVO.Hinch.Server.Web
{
    public class WebLog : IXVEVO.Displays.Log.ILogger
    {
        private NLog.ILogger logger;

        public WebLog()
        {
            logger = LogManager.GetCurrentClassLogger();
        }

        /// <summary>
        /// Every other method dereferences logger, so call this only when this instance will log
        /// nothing more.
        /// </summary>
        public void Clean()
        {
            logger = null;
        }

        /// <summary>
        /// Source is not used, and the exception's own message becomes the log text.
        /// </summary>
        public void LogException(string source, Exception ex)
        {
            logger.Error(ex, ex.Message);
        }

        public void LogException(Exception ex)
        {
            logger.Error(ex, ex.Message);
        }

        public void WriteLog(EventLevel logType, string message)
        {
            // Verbose maps to Trace and LogAlways to Info. Any other level is dropped without
            // writing anything.
            switch (logType)
            {
                case EventLevel.Critical:
                    logger.Fatal(message);
                    break;

                case EventLevel.Error:
                    logger.Error(message);
                    break;

                case EventLevel.Informational:
                    logger.Info(message);
                    break;

                case EventLevel.Verbose:
                    logger.Trace(message);
                    break;

                case EventLevel.Warning:
                    logger.Warn(message);
                    break;

                case EventLevel.LogAlways:
                    logger.Info(message);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Source is not used, and the call goes to the two-argument overload.
        /// </summary>
        public void WriteLog(string source, EventLevel logType, string message)
        {
            WriteLog(logType, message);
        }
    }
}

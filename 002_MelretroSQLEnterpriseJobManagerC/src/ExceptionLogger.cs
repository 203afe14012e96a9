namespace Melretro.SQLEnterpriseJobManager.Common
{
    using System;
    using System.Text;
    using TracerX;

    /// <summary>
    /// Writes an exception, with its inner exceptions, to a TracerX logger as one error line.
    /// </summary>
    public static class ExceptionLogger
    {
        private static Logger _logX = Logger.GetLogger(typeof(ExceptionLogger));

        /// <summary>
        /// Logs the exception to the ExceptionLogger's own logger.
        /// </summary>
        public static void Log(Exception ex)
        {
            Log(_logX, null, ex);
        }

        /// <summary>
        /// Logs the message and the exception to the ExceptionLogger's own logger.
        /// </summary>
        public static void Log(string message, Exception ex)
        {
            Log(_logX, message, ex);
        }

        /// <summary>
        /// Logs the formatted message and the exception to the given logger.
        /// </summary>
        public static void Log(Logger logger, Exception ex, string format, params object[] args)
        {
            string message;
            try
            {
                message = (args == null || args.Length == 0) ? format : string.Format(format, args);
            }
            catch (FormatException)
            {
                message = format;
            }
            Log(logger, message, ex);
        }

        /// <summary>
        /// Logs the message and the exception to the given logger (the ExceptionLogger's own when null).
        /// </summary>
        public static void Log(Logger logger, string message, Exception ex)
        {
            (logger ?? _logX).Error(Describe(message, ex));
        }

        /// <summary>
        /// The message followed by type, message and stack trace of the exception and of each inner
        /// exception.
        /// </summary>
        private static string Describe(string message, Exception ex)
        {
            StringBuilder builder = new StringBuilder();
            if (!string.IsNullOrEmpty(message))
                builder.Append(message);

            int depth = 0;
            for (Exception e = ex; e != null; e = e.InnerException, depth++)
            {
                if (builder.Length > 0)
                    builder.AppendLine();
                if (depth > 0)
                    builder.AppendFormat("Inner exception ({0}): ", depth);
                builder.AppendFormat("{0}: {1}", e.GetType().FullName, e.Message);
                if (!string.IsNullOrEmpty(e.StackTrace))
                {
                    builder.AppendLine();
                    builder.Append(e.StackTrace);
                }
            }
            return builder.ToString();
        }
    }
}

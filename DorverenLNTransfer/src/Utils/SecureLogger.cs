using System;
using log4net;
using log4net.Core;

namespace Dorveren.LN.Transfer.Utils
{
    /// <summary>
    /// log4net logger whose lines carry the name of the connection they belong to. A null
    /// connection name leaves the line without one.
    /// </summary>
    public class SecureLogger
    {
        /// <summary>
        /// Above every standard level, so only a root level of OFF suppresses it.
        /// </summary>
        private static readonly Level ALWAYS = new Level(Level.Off.Value - 1, "ALWAYS");

        private readonly ILog log;

        internal SecureLogger(ILog log)
        {
            this.log = log;
        }

        public bool IsDebugEnabled
        {
            get { return log.IsDebugEnabled; }
        }

        public void Debug(string conn, string message) { log.Debug(Tag(conn, message)); }

        public void DebugFormat(string conn, string format, params object[] args)
        {
            if (log.IsDebugEnabled) log.Debug(Tag(conn, Format(format, args)));
        }

        public void Info(string conn, string message) { log.Info(Tag(conn, message)); }

        public void InfoFormat(string conn, string format, params object[] args)
        {
            if (log.IsInfoEnabled) log.Info(Tag(conn, Format(format, args)));
        }

        public void Warn(string conn, string message) { log.Warn(Tag(conn, message)); }

        public void Warn(string conn, string message, Exception ex) { log.Warn(Tag(conn, message), ex); }

        public void WarnFormat(string conn, string format, params object[] args)
        {
            if (log.IsWarnEnabled) log.Warn(Tag(conn, Format(format, args)));
        }

        public void Error(string conn, string message) { log.Error(Tag(conn, message)); }

        public void Error(string conn, string message, Exception ex) { log.Error(Tag(conn, message), ex); }

        public void ErrorFormat(string conn, string format, params object[] args)
        {
            if (log.IsErrorEnabled) log.Error(Tag(conn, Format(format, args)));
        }

        public void Fatal(string conn, string message, Exception ex) { log.Fatal(Tag(conn, message), ex); }

        /// <summary>
        /// Logs whatever the configured level is.
        /// </summary>
        public void AlwaysLog(string conn, string message)
        {
            log.Logger.Log(typeof(SecureLogger), ALWAYS, Tag(conn, message), null);
        }

        private static string Tag(string conn, string message)
        {
            return conn == null ? message : "[" + conn + "] " + message;
        }

        /// <summary>
        /// Without arguments the text is logged as it is, so braces in it do no harm.
        /// </summary>
        private static string Format(string format, object[] args)
        {
            return (args == null || args.Length == 0) ? format : string.Format(format, args);
        }
    }

    public static class SecureLogManager
    {
        public static SecureLogger GetLogger(Type type)
        {
            return new SecureLogger(LogManager.GetLogger(type));
        }

        public static SecureLogger GetLogger(string name)
        {
            return new SecureLogger(LogManager.GetLogger(typeof(SecureLogManager).Assembly, name));
        }
    }
}

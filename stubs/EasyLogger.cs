// Stand-in for the Easy.Logger library, which no registry serves here: the same calls the program
// makes, handed on to log4net.
using System;
using log4net;
using log4net.Core;

namespace Easy.Logger.Interfaces
{
    public interface IEasyLogger
    {
        void Trace(object message);
        void TraceFormat(string format, params object[] args);
        void Debug(object message);
        void Info(object message);
        void Warn(object message);
        void Error(object message);
    }

    public interface ILogService
    {
        IEasyLogger GetLogger(string name);
        IEasyLogger GetLogger<T>();
    }
}

namespace Easy.Logger
{
    using Easy.Logger.Interfaces;

    public sealed class Log4NetService : ILogService
    {
        public static Log4NetService Instance { get; } = new Log4NetService();

        public IEasyLogger GetLogger(string name)
        {
            return new Log4NetLogger(LogManager.GetLogger(typeof(Log4NetService).Assembly, name));
        }

        public IEasyLogger GetLogger<T>()
        {
            return GetLogger(typeof(T).FullName);
        }

        private sealed class Log4NetLogger : IEasyLogger
        {
            private readonly ILog log;

            public Log4NetLogger(ILog log)
            {
                this.log = log;
            }

            public void Trace(object message)
            {
                log.Logger.Log(typeof(Log4NetLogger), Level.Trace, message, null);
            }

            public void TraceFormat(string format, params object[] args)
            {
                if (log.Logger.IsEnabledFor(Level.Trace))
                {
                    Trace(string.Format(format, args));
                }
            }

            public void Debug(object message) { log.Debug(message); }
            public void Info(object message) { log.Info(message); }
            public void Warn(object message) { log.Warn(message); }
            public void Error(object message) { log.Error(message); }
        }
    }
}

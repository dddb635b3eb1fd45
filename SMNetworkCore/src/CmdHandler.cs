/*
 * Handlers validate and run one kind of command. The controller's pool builds a handler for a desc
 * when the desc's type matches the single generic argument of the handler's CmdHandler<T> base.
 * The pool then calls SetDesc and attaches the handler to the desc, so each pooled desc owns one
 * handler and the two are reused together.
 */
using System.Diagnostics;
using SM_Core;

namespace SM_NetworkCore
{
    /// <summary>
    /// Обработчик дескриптора указанного типа. 
    /// 
    /// Важно чтобы, если автомат объявлен с помощью generic,
    /// то дескриптор тоже объявлен так, например:
    /// 
    ///  class CmdHandlerX : CmdHandler{CmdDescX}
    /// 
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class CmdHandler<T> : CmdHandlerBase where T : CmdDesc
    {
        protected T m_desc;

        /// <summary>
        /// The base keeps the untyped reference used by the logging methods. The cast to T holds
        /// because the pool only pairs a handler with the desc type named in its base.
        /// </summary>
        internal override void SetDesc(CmdDesc desc)
        {
            base.SetDesc(desc);
            m_desc = (T)desc;
        }
    }

    public abstract class CmdHandlerBase
    {
        private CmdDesc m_desc;

        public virtual bool Validate()
        {
            return true;
        }

        public virtual void Execute()
        {

        }

        /// <summary>
        /// Calls to LogExecute and LogValidate are dropped at compile time unless the calling file
        /// defines LOGGER_DEBUG_ENABLE; the warning and error variants always run.
        /// </summary>
        [Conditional("LOGGER_DEBUG_ENABLE")]
        [DebuggerStepThrough]
        public void LogExecute(string msg)
        {
            MPLogger.LogCmdExecute(m_desc, msg);
        }

        [DebuggerStepThrough]
        public void LogExecuteWarning(string msg)
        {
            MPLogger.LogCmdExecute(m_desc, msg, LogType.Warning);
        }

        [DebuggerStepThrough]
        public void LogExecuteError(string msg)
        {
            MPLogger.LogCmdExecute(m_desc, msg, LogType.Error);
        }

        [Conditional("LOGGER_DEBUG_ENABLE")]
        [DebuggerStepThrough]
        public void LogValidate(string msg)
        {
            MPLogger.LogCmdValidate(m_desc, msg);
        }

        [DebuggerStepThrough]
        public void LogValidateWarning(string msg)
        {
            MPLogger.LogCmdValidate(m_desc, msg, LogType.Warning);
        }

        [DebuggerStepThrough]
        public void LogValidateError(string msg)
        {
            MPLogger.LogCmdValidate(m_desc, msg, LogType.Error);
        }

        protected CmdHandlerBase()
        {
        }

        internal virtual void SetDesc(CmdDesc desc)
        {
            m_desc = desc;
        }

        public CmdDesc CmdDesc { get { return m_desc; } }
    }
}

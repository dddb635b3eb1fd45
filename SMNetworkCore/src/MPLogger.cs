/*
 * Writes command traffic to Logger under the layer "MPLogger". Each method first asks the optional
 * Filter whether to trap, that is suppress, the entry. It then formats the command's type name,
 * AssembleType, peer or message, and content. Exceptions raised while formatting or logging are
 * caught and logged as errors. The received and sent variants carry
 * Conditional("LOGGER_DEBUG_ENABLE"), so calls to them are compiled out unless callers define that
 * symbol. The validate and execute variants always run.
 */
using System;
using System.Diagnostics;
using System.Linq;
using SM_Core;

namespace SM_NetworkCore
{
	public static class MPLogger
	{
		public const string LogLayer = "MPLogger";

		/// <summary>
		/// Filter is a single static field shared by every caller; null means every entry is
		/// logged.
		/// </summary>
		static IMPLogFilter filter;
		public static IMPLogFilter Filter
		{
			get => filter;
			set => filter = value;
		}

		[DebuggerStepThrough]
		[Conditional("LOGGER_DEBUG_ENABLE")]
		public static void LogCmdReceived(CmdDesc desc)
		{
			if(Filter != null)
			{
				if(Filter.IsTrapCmdReceived(desc))
					return;
			}

			try
			{
				// The content is the command's ToString, which can throw; this is why the call is
				// wrapped in try.
				Logger.Log(LogLayer, String.Format("[{0}:{1}] Received from {2}. Content:\n{3}", desc.GetType().Name, desc.AssembleType, desc.From, desc));
			}
			catch(Exception exception)
			{
				Logger.LogError(LogLayer, "Exception while LogCmdReceived " + desc.GetType().Name + ":" + desc.AssembleType + " .Exception is " + exception);
			}
		}

		[DebuggerStepThrough]
		[Conditional("LOGGER_DEBUG_ENABLE")]
		public static void LogCmdSended(CmdDesc desc, CmdSendMode mode)
		{
			if(Filter != null)
			{
				if(Filter.IsTrapCmdSended(desc, mode))
					return;
			}

			try
			{
				Logger.Log(LogLayer, String.Format("[{0}:{1}] Sended to {2}. Content:\n{3}", desc.GetType().Name, desc.AssembleType, mode, desc));
			}
			catch(Exception exception)
			{
				Logger.LogError(LogLayer, "Exception while LogCmdSended " + desc.GetType().Name + ":" + desc.AssembleType + " .Exception is " + exception);
			}
		}

		[DebuggerStepThrough]
		[Conditional("LOGGER_DEBUG_ENABLE")]
		public static void LogCmdSended(CmdDesc desc, int playerId)
		{
			if(Filter != null)
			{
				if(Filter.IsTrapCmdSended(desc, playerId))
					return;
			}

			try
			{
				Logger.Log(LogLayer, String.Format("[{0}:{1}] Sended to PlayerID {2}. Content:\n{3}", desc.GetType().Name, desc.AssembleType, playerId, desc));
			}
			catch(Exception exception)
			{
				Logger.LogError(LogLayer, "Exception while LogCmdSended " + desc.GetType().Name + ":" + desc.AssembleType + " .Exception is " + exception);
			}
		}

		[DebuggerStepThrough]
		internal static void LogCmdValidate(CmdDesc desc, string msg, LogType logType = default(LogType))
		{
			if(Filter != null)
			{
				if(Filter.IsTrapCmdValidate(logType, desc, msg))
					return;
			}

			try
			{
				Logger.Log(LogLayer, String.Format("[{0}] Validate. {1}. Content:\n{2}", desc.GetType().Name, msg, desc), logType);
			}
			catch(Exception exception)
			{
				Logger.LogError(LogLayer, "Exception while LogCmdValidate " + desc.GetType().Name + ":" + desc.AssembleType + " .Exception is " + exception);
			}
		}

		[DebuggerStepThrough]
		internal static void LogCmdExecute(CmdDesc desc, string msg, LogType logType = default(LogType))
		{
			if(Filter != null)
			{
				if(Filter.IsTrapCmdExecute(logType, desc, msg))
					return;
			}

			try
			{
				Logger.Log(LogLayer, String.Format("[{0}] Execute. {1}. Content:\n{2}", desc.GetType().Name, msg, desc), logType);
			}
			catch(Exception exception)
			{
				Logger.LogError(LogLayer, "Exception while LogCmdExecute " + desc.GetType().Name + ":" + desc.AssembleType + " .Exception is " + exception);
			}
		}
	}
}

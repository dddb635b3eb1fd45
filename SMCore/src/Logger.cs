/*
 * Writes log lines to the console under one lock, so lines from different threads don't interleave
 * and layers can be added while others log. Every overload ends in Write, which drops a message
 * whose layer is not in the set. Layers can only be added, never removed, and names match
 * case-sensitively because the HashSet uses the default string comparer.
 */
using System;
using System.Collections.Generic;

namespace SM_Core
{
	public enum LogType
	{
		Log,
		Warning,
		Error
	}

	/// <summary>
	/// Console logger. A message on a layer is written only once that layer was added with
	/// AddDebugLayer; a message without a layer is always written.
	/// </summary>
	public static class Logger
	{
		private static readonly object sm_locker = new object();
		private static readonly HashSet<string> sm_layers = new HashSet<string>();

		public static void AddDebugLayer(string layer)
		{
			lock(sm_locker)
			{
				sm_layers.Add(layer);
			}
		}

		public static void Log(string message)
		{
			Write(null, message, LogType.Log);
		}

		public static void Log(string layer, string message)
		{
			Write(layer, message, LogType.Log);
		}

		public static void Log(string layer, string message, LogType logType)
		{
			Write(layer, message, logType);
		}

		public static void LogWarning(string message)
		{
			Write(null, message, LogType.Warning);
		}

		public static void LogWarning(string layer, string message)
		{
			Write(layer, message, LogType.Warning);
		}

		public static void LogError(string message)
		{
			Write(null, message, LogType.Error);
		}

		public static void LogError(string layer, string message)
		{
			Write(layer, message, LogType.Error);
		}

		private static void Write(string layer, string message, LogType logType)
		{
			lock(sm_locker)
			{
				if(layer != null && !sm_layers.Contains(layer))
				{
					return;
				}

				// Without a layer the format skips index 1 and prints "[Warning] text"; with layer
				// "net" it prints "[Warning] [net] text".
				Console.WriteLine(layer == null ? "[{0}] {2}" : "[{0}] [{1}] {2}", logType, layer, message);
			}
		}
	}
}

using System;
using System.Diagnostics;
using System.IO;

namespace ZenleZa.Quaralix.QuickInstallerCore
{
	internal static class Logger
	{
		/// <summary>
		/// AutoFlush writes each entry immediately, so entries reach the file even if the process
		/// ends abruptly. The folder is created first: the listener cannot open a file in a folder
		/// that does not exist, and would then log nothing.
		/// </summary>
		internal static void ConfigureLog(string logLocation)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(logLocation));
			Trace.Listeners.Add(new TextWriterTraceListener(logLocation));
			Trace.AutoFlush = true;
		}

		internal static void LogException(Exception exception)
		{
			Trace.TraceError(FormatMessage(exception.ToString()));
		}

		internal static void LogInformation(string message)
		{
			Trace.TraceInformation(FormatMessage(message));
		}

		private static string FormatMessage(string message)
		{
			return $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{message}";
		}
	}
}

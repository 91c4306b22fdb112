/*
 * Forwards log entries to ApplicationLogService under one fixed source name; the overload taking
 * only an exception supplies a fixed code-parser message.
 */
using BRIRIBEX.Services;
using System;

namespace ElleVan.Utils
{
	static class LogService
	{
		public static void AddLog(string message)
		{
			ApplicationLogService.Write("PS Activator", message, null);
		}

		public static void AddLog(Exception exception)
		{
			ApplicationLogService.Write("PS Activator", "Code parser error.", exception);
		}

		public static void AddLog(Exception exception, string message)
		{
			ApplicationLogService.Write("PS Activator", message, exception);
		}
	}
}

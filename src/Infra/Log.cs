using System.Diagnostics;

namespace SyreTor.Infra
{
	/// <summary>
	/// Writes log messages to the trace listeners of the running program.
	/// </summary>
	public static class Log
	{
		public static void Warning(string format, params object[] args)
		{
			Trace.TraceWarning(format, args);
		}
	}
}

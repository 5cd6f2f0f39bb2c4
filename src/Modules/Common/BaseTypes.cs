using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;

namespace SyreTor.Modules.Common.BaseTypes
{
	/// <summary>
	/// The Agent's processes.
	/// </summary>
	public enum ProcessNamesParams
	{
		ClientEXE = 0,
		CaptureEXE = 1,
	}

	public static class AgentProcNames
	{
		// The default product version's process names, as Process.ProcessName shows them.
		private static readonly Dictionary<ProcessNamesParams, string> DefaultNames = new Dictionary<ProcessNamesParams, string>
		{
			{ ProcessNamesParams.ClientEXE, "SyreTorClient" },
			{ ProcessNamesParams.CaptureEXE, "SyreTorCapture" },
		};

		public static bool TryGetAgentProcName(ProcessNamesParams processName, out string name)
		{
			return DefaultNames.TryGetValue(processName, out name);
		}
	}

	public static class AgentProductNames
	{
		public const string AgentInstallPathSetting = "AgentInstallPath";

		/// <summary>
		/// The Agent's folder: the app setting (relative to the running program's folder), else the running program's folder.
		/// </summary>
		public static string AgentInstallPath
		{
			get
			{
				return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings[AgentInstallPathSetting] ?? String.Empty);
			}
		}
	}
}

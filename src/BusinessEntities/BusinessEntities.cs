using System;

namespace SyreTor.BusinessEntities
{
	/// <summary>
	/// What a started Agent session reports: its identifier and the user it records.
	/// </summary>
	[Serializable]
	public class AgentInformation
	{
		public string SessionId { get; set; }

		public string UserName { get; set; }
	}

	/// <summary>
	/// The result of one check of the Agent's health monitor.
	/// </summary>
	[Serializable]
	public class MonitorCheckResult
	{
		public string Name { get; set; }

		public bool Passed { get; set; }

		public string Message { get; set; }
	}
}

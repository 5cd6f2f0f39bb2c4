using System;
using System.Collections.Generic;
using SyreTor.BusinessEntities;
using SyreTor.Modules.Common.Data;

namespace SyreTor.Modules.Common.Interfaces
{
	/// <summary>
	/// The Agent's remote module that starts, stops and updates sessions.
	/// </summary>
	public interface ISessionControl
	{
		void UpdateSession(string sessionId, string userName, string domainName, string comment);

		string StartByProcessId(string computerName, bool isNewSession, int processId, string username, string sessionName, string additionalInfo);

		List<AgentInformation> StartByProcessId_AgentInfo(string computerName, bool isNewSession, int processId, string username, string sessionName, string additionalInfo);

		string StartByDomainName(string computerName, bool isNewSession, string domainName, string relativePath, string username, string sessionName);

		bool Stop(string computerName, bool isStopSession, string sessionId, string username, string sessionName);
	}

	/// <summary>
	/// The Agent's remote module that tells its users and sessions.
	/// </summary>
	public interface IRemoteActivation
	{
		string GetUsersAndSessions();
	}

	/// <summary>
	/// The Agent's remote health monitor.
	/// </summary>
	public interface IHealthMonitor
	{
		MonitorCheckResult[] ExecuteHealthCheck();
	}

	/// <summary>
	/// The Agent's remote events dispatcher: each subscribed handler gets every event the Agent raises.
	/// </summary>
	public interface IEventsDispatcher
	{
		void SubscribeGlobalHandler(Action<DispatcherEventData> handler);
	}
}

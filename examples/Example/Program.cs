// A caller's part: starts the local Agent, works with its sessions through Proxy, and stops the Agent.
using System;
using System.Diagnostics;
using System.Threading;
using SyreTor.AgentAPI;
using SyreTor.Modules.Common.Data;

namespace SyreTor.AgentAPI.Example
{
	public static class Program
	{
		public static void Main()
		{
			Proxy agent = new Proxy();
			Console.WriteLine("StartAgentProcess: {0}", agent.StartAgentProcess());
			for (int i = 0; i < 50 && agent.ExecuteHealthCheck(Environment.MachineName, agent.Port, false) == String.Empty; i++)
			{
				Thread.Sleep(200); // until the Agent listens
			}

			// A Proxy made while the Agent runs receives its events.
			Proxy proxy = new Proxy();
			proxy.SubscribeGlobalHandler((dispatcherEvent, fields) => Console.WriteLine("Event {0}: {1} {2}", (DispatcherEvents)dispatcherEvent, fields[0, 0], fields[0, 1]));

			string byProcess = proxy.StartByProcessId(Process.GetCurrentProcess().Id, true);
			Console.WriteLine("StartByProcessId: {0}", byProcess);
			string byDomain = proxy.StartByDomainNameShortEx(true, "shop.example", "/cart", false, "DOM\\ann");
			Console.WriteLine("StartByDomainNameShortEx: {0}", byDomain);
			Console.WriteLine("GetUsersAndSessions: {0}", proxy.GetUsersAndSessions(Environment.MachineName, proxy.Port, false));
			Console.WriteLine("ExecuteHealthCheck: {0}", proxy.ExecuteHealthCheck(Environment.MachineName, proxy.Port, false));
			Console.WriteLine("StopBySessionId: {0}", proxy.StopBySessionId(byProcess, true));
			Console.WriteLine("StopBySessionId: {0}", proxy.StopBySessionId(byDomain, true));

			Console.WriteLine("StopAgentProcess: {0}", agent.StopAgentProcess());
		}
	}
}

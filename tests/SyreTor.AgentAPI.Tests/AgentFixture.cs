using System;
using System.Diagnostics;
using System.IO;
using SyreTor.Modules.Common.Helpers;

namespace SyreTor.AgentAPI.Tests
{
	/// <summary>
	/// Runs the Agent stand-in (stubs/Agent) on the tests' port while the tests that need it run.
	/// </summary>
	public class AgentFixture : IDisposable
	{
		private readonly Process _agent;

		public AgentFixture()
		{
			ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Agent.exe") + "\" " + RemotingHelper.GetPort());
			startInfo.UseShellExecute = false;
			startInfo.RedirectStandardOutput = true;
			_agent = Process.Start(startInfo);
			_agent.StandardOutput.ReadLine(); // the Agent tells when it listens
		}

		public void Dispose()
		{
			_agent.Kill();
		}
	}
}

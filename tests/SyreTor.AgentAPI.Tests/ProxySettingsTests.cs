/*
 * Checks the Proxy's port setting, starting and stopping the local Agent processes, and its
 * IObjectSafety answers. One test builds the Proxy in a separate AppDomain with a temporary
 * configuration file, so ConfigurationManager there sees only the settings that test writes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SyreTor.Modules.Common.BaseTypes;
using SyreTor.Modules.Common.Helpers;
using Xunit;

namespace SyreTor.AgentAPI.Tests
{
	/// <summary>
	/// The Proxy's settings, the local Agent process and object safety.
	/// </summary>
	public class ProxySettingsTests
	{
		[Fact]
		public void Port_ComesFromTheSetting()
		{
			// Holds only where the tests' configuration sets the Agent port to 18085; without that
			// setting RemotingHelper.GetPort gives 8085.
			Assert.Equal(18085, new Proxy().Port);
		}

		[Fact]
		public async Task WithoutThoseSettings_PortIsTheDefault_AndAnAgentProgramThatIsMissingOrExits_IsNotStarted()
		{
			string config = Path.GetTempFileName();
			string installPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			File.WriteAllText(config, "<configuration><appSettings><add key=\"AgentInstallPath\" value=\"" + installPath + "\" /></appSettings></configuration>");
			AppDomainSetup setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config };
			// The new domain reads its settings from the temporary file, which has no port setting
			// and names an install folder that does not exist yet.
			AppDomain domain = AppDomain.CreateDomain("without settings", null, setup);
			try
			{
				Proxy proxy = (Proxy)domain.CreateInstanceAndUnwrap(typeof(Proxy).Assembly.FullName, typeof(Proxy).FullName);
				Assert.Equal(RemotingHelper.DefaultPort, proxy.Port);
				Assert.False(proxy.StartAgentProcess());

				string clientName;
				AgentProcNames.TryGetAgentProcName(ProcessNamesParams.ClientEXE, out clientName);
				Directory.CreateDirectory(installPath);
				// /bin/false, copied under the client's process name, exits at once, so the second
				// StartAgentProcess meets a program that starts and then ends.
				File.Copy("/bin/false", Path.Combine(installPath, clientName));
				Task<bool> start = Task.Run(() => proxy.StartAgentProcess());
				// WhenAny returns the first task to finish, so the start must finish before the
				// 30-second delay.
				Assert.Same(start, await Task.WhenAny(start, Task.Delay(TimeSpan.FromSeconds(30))));
				Assert.False(await start);
			}
			finally
			{
				AppDomain.Unload(domain);
				File.Delete(config);
				if (Directory.Exists(installPath))
				{
					Directory.Delete(installPath, true);
				}
			}
		}

		[Fact]
		public void AgentProcess_StartsTheCaptureProcess_AndStopKillsIt()
		{
			string captureName;
			AgentProcNames.TryGetAgentProcName(ProcessNamesParams.CaptureEXE, out captureName);
			Proxy proxy = new Proxy();

			Assert.True(proxy.StartAgentProcess());
			Assert.NotEmpty(Process.GetProcessesByName(captureName));
			Assert.True(proxy.StopAgentProcess());
			// Killing is not immediate, so this waits up to 50 × 100 ms = 5 s for the process to
			// leave the list.
			for (int i = 0; i < 50 && Process.GetProcessesByName(captureName).Length > 0; i++)
			{
				Thread.Sleep(100);
			}
			Assert.Empty(Process.GetProcessesByName(captureName));
		}

		[Fact]
		public void ObjectSafety_AnswersSafeForUntrustedCallerAndData()
		{
			IObjectSafety safety = new Proxy();
			Guid iid = typeof(IProxy).GUID;
			int supported, enabled;

			Assert.Equal(0, safety.GetInterfaceSafetyOptions(ref iid, out supported, out enabled));
			// 0x3 combines the two IObjectSafety option bits, 1 for caller and 2 for data; the 0
			// returned is S_OK.
			Assert.Equal(0x3, supported);
			Assert.Equal(0x3, enabled);
			Assert.Equal(0, safety.SetInterfaceSafetyOptions(ref iid, 0x3, 0x3));
		}
	}
}

using System;
using System.Collections;
using System.Configuration;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using SyreTor.Modules.Common.Interfaces;

namespace SyreTor.Modules.Common.Helpers
{
	/// <summary>
	/// Reaches the Agent's remote modules over .NET Remoting (TCP).
	/// </summary>
	public static class RemotingHelper
	{
		public const int DefaultPort = 8085;

		private static readonly object ChannelLock = new object();
		private static TcpChannel _clientChannel;

		/// <summary>
		/// Registers, once per process, the channel that calls the Agent and takes its calls back (events).
		/// </summary>
		public static void RegisterClientChannel()
		{
			lock (ChannelLock)
			{
				if (_clientChannel != null)
				{
					return;
				}

				IDictionary properties = new Hashtable();
				properties["port"] = 0;
				properties["machineName"] = Environment.MachineName; // the local Agent calls back by this machine's name
				BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
				serverProvider.TypeFilterLevel = TypeFilterLevel.Full;
				_clientChannel = new TcpChannel(properties, new BinaryClientFormatterSinkProvider(), serverProvider);
				ChannelServices.RegisterChannel(_clientChannel, false);
			}
		}

		/// <summary>
		/// The Agent's port: the app setting, else the default.
		/// </summary>
		public static int GetPort()
		{
			int port;
			return int.TryParse(ConfigurationManager.AppSettings[AgentAPI.Common.AgentPortSetting], out port) ? port : DefaultPort;
		}

		public static T GetRemoteModule<T>(string computerName, int port, bool isNoLabelVersion)
		{
			string host = (String.IsNullOrEmpty(computerName) || computerName == ".") ? "localhost" : computerName;
			string uri = isNoLabelVersion ? AgentAPI.Common.AgentObjectUri : typeof(T).Name + ".rem";
			return (T)Activator.GetObject(typeof(T), String.Format("tcp://{0}:{1}/{2}", host, port, uri));
		}

		public static IRemoteActivation GetRemoteActivationModule(string computerName, int port, bool isNoLabelVersion)
		{
			return GetRemoteModule<IRemoteActivation>(computerName, port, isNoLabelVersion);
		}

		public static string GetCurrentSessionName()
		{
			return Environment.GetEnvironmentVariable("SESSIONNAME") ?? String.Empty;
		}

		public static string GetCurrentUsername()
		{
			return Environment.UserDomainName + "\\" + Environment.UserName;
		}
	}
}

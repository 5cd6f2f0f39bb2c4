// Stand-in for the Agent host program, which this machine lacks. It publishes the Agent's remote modules over
// .NET Remoting (TCP) and keeps its sessions in memory, so that the library's Proxy can be run and tested.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using System.Xml.Linq;
using SyreTor.BusinessEntities;
using SyreTor.Modules.Common.Data;
using SyreTor.Modules.Common.Helpers;
using SyreTor.Modules.Common.Interfaces;

namespace SyreTor.AgentStub
{
	/// <summary>
	/// The Agent's remote modules, over the sessions it holds. A session is a set of named values.
	/// </summary>
	public class AgentBridge : MarshalByRefObject, ISessionControl, IRemoteActivation, IHealthMonitor, IEventsDispatcher
	{
		private readonly List<Dictionary<string, string>> _sessions = new List<Dictionary<string, string>>();
		private readonly List<Action<DispatcherEventData>> _handlers = new List<Action<DispatcherEventData>>();

		public override object InitializeLifetimeService()
		{
			return null;
		}

		public string StartByProcessId(string computerName, bool isNewSession, int processId, string username, string sessionName, string additionalInfo)
		{
			return Start(computerName, isNewSession, "Process " + processId, username, sessionName, additionalInfo)["SessionId"];
		}

		public List<AgentInformation> StartByProcessId_AgentInfo(string computerName, bool isNewSession, int processId, string username, string sessionName, string additionalInfo)
		{
			Dictionary<string, string> session = Start(computerName, isNewSession, "Process " + processId, username, sessionName, additionalInfo);
			return new List<AgentInformation> { new AgentInformation { SessionId = session["SessionId"], UserName = session["UserName"] } };
		}

		public string StartByDomainName(string computerName, bool isNewSession, string domainName, string relativePath, string username, string sessionName)
		{
			return Start(computerName, isNewSession, "Domain " + domainName + relativePath, username, sessionName, null)["SessionId"];
		}

		/// <summary>
		/// Ends the session given or, for an empty Guid, the user's sessions (all where no user);
		/// where the session is not to stop, its user is logged off and it goes on.
		/// </summary>
		public bool Stop(string computerName, bool isStopSession, string sessionId, string username, string sessionName)
		{
			Guid id;
			List<Dictionary<string, string>> found;
			lock (_sessions)
			{
				found = !Guid.TryParse(sessionId, out id) ? new List<Dictionary<string, string>>() : _sessions.FindAll(s => id == Guid.Empty
					? String.IsNullOrEmpty(username) || s["UserName"] == username
					: s["SessionId"] == id.ToString());
				foreach (Dictionary<string, string> session in found)
				{
					if (isStopSession)
					{
						_sessions.Remove(session);
					}
					else
					{
						session["UserName"] = String.Empty;
					}
				}
			}
			found.ForEach(s => Raise(isStopSession ? DispatcherEvents.SessionStopped : DispatcherEvents.SessionUpdated, s));
			return found.Count > 0;
		}

		public void UpdateSession(string sessionId, string userName, string domainName, string comment)
		{
			Dictionary<string, string> session;
			lock (_sessions)
			{
				session = _sessions.Find(s => s["SessionId"] == sessionId);
				if (session == null)
				{
					throw new ArgumentException("No session " + sessionId);
				}
				session["UserName"] = userName;
				session["DomainName"] = domainName;
				session["Comment"] = comment;
			}
			Raise(DispatcherEvents.SessionUpdated, session);
		}

		public string GetUsersAndSessions()
		{
			lock (_sessions)
			{
				return new XElement("UsersAndSessions", _sessions.GroupBy(s => s["UserName"]).Select(user => new XElement("User",
					new XAttribute("Name", user.Key),
					user.Select(s => new XElement("Session", s.Select(field => new XAttribute(field.Key, field.Value ?? String.Empty))))))).ToString();
			}
		}

		public MonitorCheckResult[] ExecuteHealthCheck()
		{
			lock (_sessions)
			{
				lock (_handlers)
				{
					return new[]
					{
						new MonitorCheckResult { Name = "Sessions", Passed = true, Message = _sessions.Count + " session(s) running" },
						new MonitorCheckResult { Name = "EventHandlers", Passed = _handlers.Count > 0, Message = _handlers.Count + " handler(s) subscribed" },
					};
				}
			}
		}

		public void SubscribeGlobalHandler(Action<DispatcherEventData> handler)
		{
			lock (_handlers)
			{
				_handlers.Add(handler);
			}
		}

		/// <summary>
		/// Starts a new session; a start that is not new goes on with a running session of the same user, where there is one.
		/// </summary>
		private Dictionary<string, string> Start(string computerName, bool isNewSession, string source, string username, string sessionName, string additionalInfo)
		{
			Dictionary<string, string> session;
			lock (_sessions)
			{
				session = isNewSession ? null : _sessions.Find(s => s["UserName"] == (username ?? String.Empty));
				if (session != null)
				{
					return session;
				}
				session = new Dictionary<string, string>
				{
					{ "SessionId", Guid.NewGuid().ToString() },
					{ "ComputerName", computerName },
					{ "Source", source },
					{ "UserName", username ?? String.Empty },
					{ "DomainName", String.Empty },
					{ "SessionName", sessionName },
					{ "Comment", String.Empty },
					{ "AdditionalInfo", additionalInfo },
				};
				_sessions.Add(session);
			}
			Raise(DispatcherEvents.SessionStarted, session);
			return session;
		}

		/// <summary>
		/// Calls every subscribed handler with the event; a handler that no longer answers is dropped.
		/// </summary>
		private void Raise(DispatcherEvents dispatcherEvent, Dictionary<string, string> session)
		{
			DispatcherEventData eventData = new DispatcherEventData { DispatcherEvent = dispatcherEvent };
			lock (_sessions)
			{
				eventData.Fields = session.Select(field => new DispatcherEventField { FieldName = field.Key, FieldValue = field.Value }).ToList();
			}
			Action<DispatcherEventData>[] handlers;
			lock (_handlers)
			{
				handlers = _handlers.ToArray();
			}
			foreach (Action<DispatcherEventData> handler in handlers)
			{
				try
				{
					handler(eventData);
				}
				catch (Exception)
				{
					lock (_handlers)
					{
						_handlers.Remove(handler);
					}
				}
			}
		}
	}

	public static class Program
	{
		/// <summary>
		/// Listens on the port given, else the Agent's port setting, until the process is ended.
		/// </summary>
		public static void Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : RemotingHelper.GetPort();
			IDictionary properties = new Hashtable();
			properties["port"] = port;
			BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
			serverProvider.TypeFilterLevel = TypeFilterLevel.Full;
			ChannelServices.RegisterChannel(new TcpChannel(properties, new BinaryClientFormatterSinkProvider(), serverProvider), false);

			AgentBridge bridge = new AgentBridge();
			RemotingServices.Marshal(bridge, "AgentBridge.rem");
			foreach (Type module in typeof(AgentBridge).GetInterfaces())
			{
				RemotingServices.Marshal(bridge, module.Name + ".rem");
			}
			Console.WriteLine("Agent stand-in listening on port {0}", port);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}

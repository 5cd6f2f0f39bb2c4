/*
 * Runs the Proxy's start, stop, update, query and event members against the Agent program that
 * AgentFixture starts once for the whole class. The Agent keeps its sessions for the class's
 * lifetime, so sessions from one test are still there in the next. The helpers read sessions back
 * from the XML that GetUsersAndSessions returns, grouped into User elements with one Session
 * element per session and one attribute per field. xUnit makes a new ProxyTests, and so a new
 * Proxy, for each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using SyreTor.BusinessEntities;
using SyreTor.Modules.Common.Data;
using SyreTor.Modules.Common.Helpers;
using Xunit;

namespace SyreTor.AgentAPI.Tests
{
	/// <summary>
	/// The Proxy's members against the Agent stand-in.
	/// </summary>
	public class ProxyTests : IClassFixture<AgentFixture>
	{
		/// <summary>
		/// Nothing is expected to listen on port 1, so remote calls there fail to connect.
		/// </summary>
		private const int NoAgentPort = 1;
		private readonly Proxy _proxy = new Proxy();
		private readonly string _machine = Environment.MachineName;

		private XDocument UsersAndSessions()
		{
			return XDocument.Parse(_proxy.GetUsersAndSessions(_machine, _proxy.Port, false));
		}

		private XElement Session(string sessionId)
		{
			// Parsing the id through Guid gives the lowercase hyphenated form the Agent stores; a
			// malformed id throws, a session that is gone gives null, and two matches throw.
			return UsersAndSessions().Descendants("Session").SingleOrDefault(s => s.Attribute("SessionId").Value == new Guid(sessionId).ToString());
		}

		private string UserDomainAndComment(string sessionId)
		{
			XElement session = Session(sessionId);
			// Gives e.g. "DOM\first|DOM|local"; throws NullReferenceException where the session no
			// longer exists.
			return String.Join("|", new[] { "UserName", "DomainName", "Comment" }.Select(name => session.Attribute(name).Value));
		}

		private object WaitForAsyncResult()
		{
			DateTime deadline = DateTime.Now.AddSeconds(10);
			// Spins without sleeping for up to 10 s; the assertion below then fails if the call
			// never completed.
			while (!_proxy.Completed && DateTime.Now < deadline)
			{
			}
			Assert.True(_proxy.Completed);
			return _proxy.AsyncResult;
		}

		[Fact]
		public void StartByProcessId_EachFormStartsANewSessionForItsUser()
		{
			string[] ids =
			{
				_proxy.StartByProcessId(101, true),
				_proxy.StartByProcessIdShortEx(102, true, false, "DOM\\short"),
				_proxy.StartByProcessIdForCurrentSession(103, true),
				_proxy.StartByProcessIdUserAndSessionName(104, true, "DOM\\named", "Console"),
				_proxy.StartByComputerNameAndPrcId(".", 105, true),
			};

			// Every form passes true for a new session, so the Agent creates five sessions with
			// five distinct ids.
			Assert.Equal(ids.Length, ids.Distinct().Count());
			// The Agent records a process start as "Process " followed by the id.
			Assert.Equal("Process 101", Session(ids[0]).Attribute("Source").Value);
			Assert.Equal("DOM\\short", Session(ids[1]).Attribute("UserName").Value);
			Assert.Equal(RemotingHelper.GetCurrentUsername(), Session(ids[2]).Attribute("UserName").Value);
			Assert.Equal("Console", Session(ids[3]).Attribute("SessionName").Value);
			Assert.Equal("Process 105", Session(ids[4]).Attribute("Source").Value);
		}

		[Fact]
		public void StartByComputerName_PassesTheUserAndAdditionalInfo_OnBothUris()
		{
			// An empty name and "." both become localhost in GetRemoteModule, and the Agent
			// publishes one object under AgentBridge.rem and under each interface's name, so
			// either URI reaches the same sessions.
			string withInfo = _proxy.StartByComputerName(".", true, -1, true, "ticket 42");
			string labelled = _proxy.StartByComputerName("", true, -1, false, null);
			string withUser = _proxy.StartByComputerNameAndUserName(_machine, true, false, "DOM\\ann", -1, true, null);

			Assert.Equal("ticket 42", Session(withInfo).Attribute("AdditionalInfo").Value);
			Assert.NotNull(Session(labelled));
			Assert.Equal("DOM\\ann", Session(withUser).Attribute("UserName").Value);
		}

		[Fact]
		public void StartWithAgentInfo_ReportsTheSessionAndUser()
		{
			// Single holds because the Agent answers each start with a list of one
			// AgentInformation.
			AgentInformation byUser = _proxy.StartByComputerNameAndUserName_AgentInfo(".", true, false, "DOM\\bob", -1).Single();
			AgentInformation byComputer = _proxy.StartByComputerName_AgentInfo(_machine, true, -1, "info").Single();

			Assert.Equal("DOM\\bob", byUser.UserName);
			Assert.Equal("DOM\\bob", Session(byUser.SessionId).Attribute("UserName").Value);
			Assert.Equal("info", Session(byComputer.SessionId).Attribute("AdditionalInfo").Value);
		}

		[Fact]
		public void StartByDomainName_EachFormStartsASessionForTheDomain()
		{
			string[] ids =
			{
				_proxy.StartByDomainName("shop.test", true),
				_proxy.StartByDomainNameForCurrentSession("shop.test", true),
				_proxy.StartByDomainNameWithRelativePath("shop.test", "/cart", true),
				_proxy.StartByDomainNameWithRelativePathForCurrentSession("shop.test", "/cart", true),
				_proxy.StartByComputerNameAndDomainNameWithRelativePath(".", "shop.test", "/cart", true),
				_proxy.StartByDomainNameEx(_machine, _proxy.Port, true, "shop.test", "/cart", false, "DOM\\eve", "Console"),
				_proxy.StartByDomainNameShortEx(true, "shop.test", "/cart", false, "DOM\\eve"),
			};

			Assert.Equal(ids.Length, ids.Distinct().Count());
			// Source is "Domain " plus the domain and the relative path: "shop.test" with "/cart"
			// gives "Domain shop.test/cart"; with no path it is "Domain shop.test".
			Assert.Equal("Domain shop.test", Session(ids[0]).Attribute("Source").Value);
			Assert.All(ids.Skip(2), id => Assert.Equal("Domain shop.test/cart", Session(id).Attribute("Source").Value));
			Assert.Equal(RemotingHelper.GetCurrentUsername(), Session(ids[3]).Attribute("UserName").Value);
			Assert.Equal("DOM\\eve", Session(ids[6]).Attribute("UserName").Value);
		}

		[Fact]
		public void Stop_EndsTheSessionsGiven_AndAnswersFalseForAnUnknownOne()
		{
			// A user no other test uses, so stopping by user below ends only this test's sessions.
			string user = "DOM\\" + Guid.NewGuid().ToString("N");
			Func<string> start = () => _proxy.StartByProcessIdShortEx(1, true, false, user);
			string[] ids = { start(), start(), start(), start(), start() };

			Assert.True(_proxy.StopBySessionId(ids[0], true));
			Assert.True(_proxy.StopByComputerNameAndSessionId(".", ids[1], true));
			Assert.True(_proxy.StopShortEx(true, ids[2], false, user));
			Assert.True(_proxy.StopEx(_machine, _proxy.Port, true, ids[3], false, user, String.Empty, false));
			Assert.All(ids.Take(4), id => Assert.Null(Session(id)));
			Assert.NotNull(Session(ids[4]));
			// A session already stopped, like an unknown id, matches nothing, and Stop answers
			// whether it matched any session.
			Assert.False(_proxy.StopBySessionId(ids[0], true));
			Assert.False(_proxy.StopBySessionId(Guid.NewGuid().ToString(), true));

			// Stopping by user alone ends ids[4], the one session of this user still running.
			Assert.True(_proxy.StopByComputerNameAndUserName(".", true, false, user, -1, true));
			Assert.Null(Session(ids[4]));
			start();
			// The assertion below expects this call to end every session on the Agent, including
			// those that other tests left.
			Assert.True(_proxy.StopByComputerName(_machine, true, -1, true));
			Assert.Empty(UsersAndSessions().Descendants("Session"));
		}

		[Fact]
		public void AsyncCalls_CompleteWithTheirResult()
		{
			// An asynchronous call answers at once with an empty value (String.Empty, null or
			// false) and delivers the Agent's answer later through AsyncResult.
			Assert.Equal(String.Empty, _proxy.StartByProcessIdShortEx(1, true, true, "DOM\\async"));
			string id = (string)WaitForAsyncResult();
			Assert.Null(_proxy.StartByComputerNameAndUserName_AgentInfo(".", true, true, "DOM\\async", -1));
			Assert.Equal("DOM\\async", ((List<AgentInformation>)WaitForAsyncResult()).Single().UserName);
			Assert.Equal(String.Empty, _proxy.StartByDomainNameShortEx(true, "shop.test", "", true, "DOM\\async"));
			string domainId = (string)WaitForAsyncResult();
			Assert.Null(_proxy.GetUsersAndSessions(_machine, _proxy.Port, true));
			// The query's XML contains the domain session started just above.
			Assert.Contains(domainId, (string)WaitForAsyncResult());
			Assert.Null(_proxy.ExecuteHealthCheck(_machine, _proxy.Port, true));
			// The health check's answer arrives as XML text naming MonitorCheckResult.
			Assert.Contains("MonitorCheckResult", (string)WaitForAsyncResult());

			Assert.False(_proxy.StopShortEx(true, id, true, "DOM\\async"));
			Assert.True((bool)WaitForAsyncResult());
			Assert.Null(Session(id));
		}

		[Fact]
		public void UpdateSession_ChangesUserDomainAndComment()
		{
			// Each UpdateSession replaces user, domain and comment together; an unknown id makes
			// the Agent throw ArgumentException.
			string id = _proxy.StartByProcessId(1, true);

			_proxy.UpdateSession(id, "DOM\\first", "DOM", "local");
			Assert.Equal("DOM\\first|DOM|local", UserDomainAndComment(id));
			_proxy.UpdateSession(id, "OTHER\\second", "OTHER", "remote", ".", _proxy.Port);
			Assert.Equal("OTHER\\second|OTHER|remote", UserDomainAndComment(id));
		}

		[Fact]
		public void ExecuteHealthCheck_ReturnsTheAgentsResultsAsXml()
		{
			string xml = _proxy.ExecuteHealthCheck(_machine, _proxy.Port, false);

			// The Proxy's XML is read back with XmlSerializer as MonitorCheckResult[].
			MonitorCheckResult[] results = (MonitorCheckResult[])new XmlSerializer(typeof(MonitorCheckResult[])).Deserialize(new StringReader(xml));
			Assert.Contains(results, r => r.Name == "Sessions" && r.Passed);
			Assert.Contains(results, r => r.Name == "EventHandlers" && r.Passed); // the Proxy subscribed when it was made
		}

		[Fact]
		public void Handlers_GetTheAgentsEvents_UntilUnsubscribed()
		{
			List<object[,]> started = new List<object[,]>();
			List<int> events = new List<int>();
			// onStarted is subscribed only for SessionStarted, onAny for every event.
			DispatcherEventHandler onStarted = (dispatcherEvent, fields) => started.Add(fields);
			DispatcherEventHandler onAny = (dispatcherEvent, fields) => events.Add(dispatcherEvent);
			_proxy.SubscribeHandler(DispatcherEvents.SessionStarted, onStarted);
			_proxy.SubscribeGlobalHandler(onAny);

			// The Agent's Raise calls each handler inside the start, update or stop call, so the
			// lists are asserted below without waiting.
			string id = _proxy.StartByProcessId(1, true);
			_proxy.UpdateSession(id, "DOM\\ev", "DOM", String.Empty);
			_proxy.StopBySessionId(id, true);

			Assert.Equal(new[] { (int)DispatcherEvents.SessionStarted, (int)DispatcherEvents.SessionUpdated, (int)DispatcherEvents.SessionStopped }, events);
			object[,] startedFields = started.Single();
			// Each row of the fields array holds a field name at [i, 0] and its value at [i, 1].
			Assert.Contains(id, Enumerable.Range(0, startedFields.GetLength(0)).Where(i => (string)startedFields[i, 0] == "SessionId").Select(i => startedFields[i, 1]));

			_proxy.UnsubscribeHandler(DispatcherEvents.SessionStarted, onStarted);
			_proxy.UnsubscribeGlobalHandler(onAny);
			// After unsubscribing, this start adds nothing to either list.
			_proxy.StartByProcessId(1, true);
			Assert.Single(started);
			Assert.Equal(3, events.Count);
		}

		[Fact]
		public void NoAgentAtThePort_StartAndStopThrow_OrCompleteWithNoResult_QueriesAnswerEmpty()
		{
			// A synchronous start or stop with no Agent surfaces the connection failure as an
			// exception.
			Assert.ThrowsAny<Exception>(() => _proxy.StartByProcessId(1, true, NoAgentPort));
			Assert.ThrowsAny<Exception>(() => _proxy.StopBySessionId(Guid.NewGuid().ToString(), true, NoAgentPort));
			_proxy.StopShortEx(true, Guid.NewGuid().ToString(), true, "DOM\\async", NoAgentPort);
			// The asynchronous stop completes with a null result instead of throwing.
			Assert.Null(WaitForAsyncResult());
			// Queries answer String.Empty rather than null when the Agent cannot be reached.
			Assert.Equal(String.Empty, _proxy.GetUsersAndSessions(_machine, NoAgentPort, false));
			Assert.Equal(String.Empty, _proxy.ExecuteHealthCheck(_machine, NoAgentPort, false));
		}
	}
}

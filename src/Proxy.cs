using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Serialization;
using System.Collections.Generic;

using SyreTor.Infra;
using SyreTor.BusinessEntities;
using SyreTor.Modules.Common.BaseTypes;
using SyreTor.Modules.Common.Data;
using SyreTor.Modules.Common.Helpers;
using SyreTor.Modules.Common.Interfaces;

namespace SyreTor.AgentAPI
{
	/// <summary>
	/// Proxy Class provides the starting/stopping Agent session ability.
	/// Currently the Agent session can be started or stopped by either source process id or domain name.
	/// </summary>
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("F318AEF4-A107-4174-935B-6D3CBB898D59")]
	public class Proxy : ObjectSafety, IProxy
	{
		#region Private Data Members

		#region Types

		/* AsyncCallback types */
		private delegate string GenericComputerPortAsyncDelegate(string aComputerName, int aPortNumber);
		/// <summary>
		/// Each signature must match the worker assigned to it in the constructor; BeginInvoke adds
		/// a callback and a state argument after these parameters, and every call passes all values
		/// explicitly.
		/// </summary>
		private delegate string StartByProcessIdAsyncDelegate(string aComputerName, int aPortNumber, bool aIsNewSession, int aProcessId, string username, string sessionName, bool isNoLabelVersion = true, string additionalInfo = null); 
		private delegate List<AgentInformation> StartByProcessIdAgentInfoAsyncDelegate(string aComputerName, int aPortNumber, bool aIsNewSession, int aProcessId, string username, string sessionName, string additionalInfo = null); 
		private delegate string StartByDomainNameAsyncDelegate(string aComputerName, int aPortNumber, bool aIsNewSession, string aDomainName, string aRelativePath, string username, string sessionName);
		private delegate bool StopAsyncDelegate(string aComputerName, int aPortNumber, bool aIsStopSession, string aSessionId, string username, string sessionName, bool isNoLabelVersion = true);

		#endregion Types

		#region Members
		/// <summary>
		/// Written on the thread-pool thread that runs the callback and read by Completed on the
		/// caller's thread; being volatile, a caller that reads true also sees the _asyncResult
		/// written before it.
		/// </summary>
		private volatile bool _completed;
		/// <summary>
		/// Shared by every async operation, so one Proxy tracks one pending async call. Starting
		/// another resets both fields, and whichever call finishes first sets them.
		/// </summary>
		private object _asyncResult;

		/// <summary>
		/// Empty means not yet resolved; the properties below fill these on first use.
		/// </summary>
		private string _agentProcessPath = String.Empty;
		private string _captureProcName = String.Empty;
		private string _clientExeName = String.Empty;

		private StartByDomainNameAsyncDelegate _startByDomainNameAsync;
		private StartByProcessIdAsyncDelegate _startByProcessIdAsync;
		private StartByProcessIdAgentInfoAsyncDelegate _startByProcessIdAgentInfoAsync;
		private StopAsyncDelegate _stopAsync;
		private GenericComputerPortAsyncDelegate _getUsersAndSessionsAsync;
		private GenericComputerPortAsyncDelegate _executeHealthCheckAsync;
		#endregion Members

		#endregion

		#region Constructor

		/// <summary>
		/// Default Constructor 
		/// </summary>
		public Proxy()
		{
			// Handlers and GlobalHandlers are created before any remoting call, so a remoting
			// failure below still leaves subscribing and unsubscribing usable.
			try
			{
				Handlers = new Dictionary<DispatcherEvents, List<DispatcherEventHandler>>();
				GlobalHandlers = new List<DispatcherEventHandler>();
				// Bound once here so that BeginInvoke and the matching EndInvoke in the callbacks
				// always use the same delegate instance.
				_startByDomainNameAsync = _StartByDomainName;
				_startByProcessIdAsync = _StartByProcessId;
				_startByProcessIdAgentInfoAsync = _StartByProcessIdAgentInfo;
				_stopAsync = _Stop;
                _getUsersAndSessionsAsync = _GetUsersAndSessions;
                _executeHealthCheckAsync = _ExecuteHealthCheck;

				// We are working with the server in a multiprocess environment.
				// We need to register our branch in the Channel.
				RemotingHelper.RegisterClientChannel();
				// The event dispatcher is always the one on this machine at the default port,
				// whatever computer later calls target.
				EventsDispatcher = RemotingHelper.GetRemoteModule<IEventsDispatcher>(Environment.MachineName, this.Port, true);
				// Proxy derives from MarshalByRefObject through ObjectSafety, so the remote
				// dispatcher calls back into this instance rather than a copy.
				EventsDispatcher.SubscribeGlobalHandler(EventsDispatcherGlobalHandler);
			}
			catch (Exception ex)
			{
                // Construction never throws: on failure the object exists without an event
                // subscription, and EventsDispatcher may be null.
                Log.Warning("Proxy:Ctor: Warning!! Error occurred while instantiating the class: {0} at: {1}", ex.Message, ex.StackTrace);
			}
		}

		#endregion

		#region Private properties

        private Dictionary<DispatcherEvents, List<DispatcherEventHandler>> Handlers
        {
            get;
            set;
        }

        private List<DispatcherEventHandler> GlobalHandlers
        {
            get;
            set;
        }

        private IEventsDispatcher EventsDispatcher
        {
            get;
            set;
        }

        private string CaptureProcName
        {
            get
            {
                // A failed lookup leaves the field null or empty, so the lookup is retried on
                // every read until it yields a name.
                if (String.IsNullOrEmpty(this._captureProcName))
                {
                    AgentProcNames.TryGetAgentProcName(ProcessNamesParams.CaptureEXE, out this._captureProcName); //use the default product version
                }
                return _captureProcName;
            }
            set { _captureProcName = value; }
        }

        private string AgentProcessPath
        {
            get
            {
                // Built once and cached; setting ClientExeName afterwards does not change the
                // cached path.
                if (string.IsNullOrEmpty(_agentProcessPath))
                {
                    // For install path P and client name N this yields "P\N".
                    _agentProcessPath = AgentProductNames.AgentInstallPath + "\\" + ClientExeName;
                }

                return _agentProcessPath;
            }
        }

        private string ClientExeName
        {
            get
            {
                // Same lazy lookup as CaptureProcName; the name also serves as a kill prefix in
                // StopAgentProcess.
                if (String.IsNullOrEmpty(this._clientExeName))
                {
                    AgentProcNames.TryGetAgentProcName(ProcessNamesParams.ClientEXE, out this._clientExeName); //use the default product version
                }
                return _clientExeName;
            }
            set { _clientExeName = value; }
        }

		#endregion Private properties

		#region Private operations

        /// <summary>
        /// Prefix match using culture-sensitive, case-sensitive StartsWith against ProcessName,
        /// which carries no .exe extension; an empty name matches any process.
        /// </summary>
        private bool IsProcessRunning(string processName)
        {
            bool toRet = false;

            Process[] apProcesses = Process.GetProcesses();
            foreach (Process theProcess in apProcesses)
            {
                try
                {
                    if (theProcess.ProcessName.StartsWith(processName))
                    {
                        toRet = true;
                        break;
                    }
                }
                catch (InvalidOperationException)
                {
                    // the process exited after the list was taken
                }
            }
            return (toRet);
        }

		/// <summary>
		/// Ends an async call: the result is set before Completed turns true; a failed call completes with no result.
		/// </summary>
		private void CompleteAsyncCall(string callbackName, Func<object> endInvoke)
		{
			// EndInvoke rethrows whatever the worker threw; catching it here keeps the exception
			// off the thread-pool thread, where an unhandled one would end the process.
			try
			{
				_asyncResult = endInvoke();
			}
			catch (Exception ex)
			{
				Log.Warning("Proxy:{0}: Error occurred in the async call: {1}", callbackName, ex.Message);
			}
			// Set even after a failure so a caller polling Completed stops waiting; AsyncResult
			// then keeps the null set before BeginInvoke.
			_completed = true;
		}

		private void StartByDomainNameCallback(IAsyncResult result)
		{
			// Each callback ends the call on the same delegate field that began it; EndInvoke with
			// a result from another delegate throws.
			CompleteAsyncCall("StartByDomainNameCallback", () => _startByDomainNameAsync.EndInvoke(result));
		}

		private void StartByProcessIdCallback(IAsyncResult result)
		{
			CompleteAsyncCall("StartByProcessIdCallback", () => _startByProcessIdAsync.EndInvoke(result));
		}

		private void StartByProcessIdAgentInfoCallback(IAsyncResult result)
		{
			CompleteAsyncCall("StartByProcessIdAgentInfoCallback", () => _startByProcessIdAgentInfoAsync.EndInvoke(result));
		}

		private void StopCallback(IAsyncResult result)
		{
			CompleteAsyncCall("StopCallback", () => _stopAsync.EndInvoke(result));
		}
        private void GetUsersAndSessionsCallback(IAsyncResult result)
        {
            CompleteAsyncCall("GetUsersAndSessionsCallback", () => _getUsersAndSessionsAsync.EndInvoke(result));
        }

        private void ExecuteHealthCheckCallback(IAsyncResult result)
        {
            CompleteAsyncCall("ExecuteHealthCheckCallback", () => _executeHealthCheckAsync.EndInvoke(result));
        }

        /// <summary>
        /// Rows follow eventData.Fields order: column 0 holds FieldName, column 1 FieldValue. Three
        /// fields give a 3×2 array; no fields give a 0×2 array.
        /// </summary>
        private object[,] GenerateArrayFromEventData(DispatcherEventData eventData)
        {
            object[,] toRet = new object[eventData.Fields.Count, 2];

            for (int i = 0; i < eventData.Fields.Count; i++)
            {
                toRet[i, 0] = eventData.Fields[i].FieldName;
                toRet[i, 1] = eventData.Fields[i].FieldValue;
            }

            return (toRet);
        }
		#endregion

		#region IProxy Interface

		/// <summary>
		/// Indicates whether async call was completed or not
		/// </summary>
		public bool Completed
		{
			// Starts false and is touched only by async calls; synchronous calls leave it as the
			// last async call left it.
			get { return _completed; }
		}

		/// <summary>
		/// Async call result (successful); null when the call failed
		/// </summary>
		public object AsyncResult
		{
			get { return _asyncResult; }
		}

		/// <summary>
		/// Stub function: returns port number
		/// </summary>
		public int Port
		{
			get
			{
				// Read from RemotingHelper on every access, not cached; this is the value used
				// wherever a caller passes port -1.
				return RemotingHelper.GetPort();
			}
		}

		/// <summary>
		/// updates Session details
		/// </summary>
		/// <param name="sessionId">Required field, indicates the session whose details are updated</param>
		/// <param name="userName">Field which value is assigned for the session's Username</param>
		/// <param name="domainName">Field which value is assigned for the session's User's Domain Name</param>
        /// <param name="comment">Field which value is assigned for the session's free text comment</param>
        public void UpdateSession(string sessionId, string userName, string domainName, string comment)
        {
            // Targets this machine at the default port.
            UpdateSession(sessionId, userName, domainName, comment, Environment.MachineName, this.Port);
        }

        public void UpdateSession(string sessionId, string userName, string domainName, string comment, string aComputerName, int aPortNumber)
        {
            ISessionControl remoteModule = null;
            try
            {
                // The session-control module is always requested with isNoLabelVersion true here.
                remoteModule = RemotingHelper.GetRemoteModule<ISessionControl>(aComputerName, aPortNumber, isNoLabelVersion: true);
                remoteModule.UpdateSession(sessionId, userName, domainName, comment);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

		/// <summary>
		/// Starts Agent session by Computer Name (or IP/Alias)
		/// </summary>
		/// <param name="aComputerName">Computer Name (or IP/Alias)</param>
		/// <param name="aIsNewSession">Flag: 1 - start new Agent session; 0 - Agent session based on already defined rules</param>
		/// <returns>Created session GUID (in text form); empty string - wrong computer name</returns>
		public string StartByComputerName(string aComputerName, bool aIsNewSession, int port = -1, bool isNoLabelVersion = true)
		{
            // Only -1 selects the default port; any other value, 0 included, is passed through as
            // given.
            if (port == -1)
            {
                port = this.Port;
            }
			// Always synchronous; -1 as process id is what every computer-name overload sends.
			return StartByProcessIdInner(aComputerName, port, aIsNewSession, -1, false, String.Empty, String.Empty, isNoLabelVersion);
		}
		/// <summary>
		/// Starts Agent session by Computer Name (or IP/Alias)
		/// </summary>
		/// <param name="aComputerName">Computer Name (or IP/Alias)</param>
		/// <param name="aIsNewSession">Flag: 1 - start new Agent session; 0 - Agent session based on already defined rules</param>
        /// <param name="additionalInfo">Additional Session's infomation which would be configured/bundled by Vendor determined by specific usage</param>
		/// <returns>Created session GUID (in text form); empty string - wrong computer name</returns>
        public string StartByComputerName(string aComputerName, bool aIsNewSession, int port = -1, bool isNoLabelVersion = true, string additionalInfo = null)
        {
            if (port == -1)
            {
                port = this.Port;
            }
            // Identical to the overload above except that additionalInfo is forwarded to the
            // remote start call.
            return StartByProcessIdInner(aComputerName, port, aIsNewSession, -1, false, String.Empty, String.Empty, isNoLabelVersion, additionalInfo);
        }

		/// <summary>
		/// Starts available/selected Agent sessions by Computer Name and Process ID
		/// </summary>
		/// <param name="aComputerName">Computer Name (or IP/Alias)</param>
		/// <param name="aProcessId">Process ID</param>
		/// <param name="aIsNewSession">Flag: 1 - start new Agent session; 0 - Agent session based on already defined rules</param>
		/// <returns>Created session GUID (in text form); empty string - wrong computer name</returns>
		public string StartByComputerNameAndPrcId(string aComputerName, int aProcessID, bool aIsNewSession, int port = -1)
		{
			if (port == -1)
			{
				port = this.Port;
			}
			// No isNoLabelVersion argument, so the default true applies.
			return StartByProcessIdInner(aComputerName, port, aIsNewSession, aProcessID, false, String.Empty, String.Empty);
		}

		/// <summary>
		/// Starts Agent session by Computer Name (or IP/Alias) - shortened interface for .asp usage
		/// </summary>
		/// <param name="aComputerName">Computer Name (or IP/Alias)</param>
		/// <param name="aIsNewSession">Flag: 1 - start new Agent session; 0 - Agent session based on already defined rules</param>
		/// <param name="aExecuteAsync">Flag: 1 - start Agent session in async mode; 0 - Agent session in sync mode</param>
		/// <param name="aUsername"></param>
		/// <returns></returns>
        public string StartByComputerNameAndUserName(string aComputerName, bool aIsNewSession, bool aExecuteAsync, string aUsername, int port = -1, bool isNoLabelVersion = true)
		{
			if (port == -1)
			{
				port = this.Port;
			}
			// With aExecuteAsync true this returns String.Empty at once; the session id arrives
			// later through AsyncResult once Completed is true.
			return
                StartByProcessIdInner(aComputerName, port, aIsNewSession, -1, aExecuteAsync, aUsername, String.Empty, isNoLabelVersion);
		}

        /// <summary>
        /// Starts Agent session by Computer Name (or IP/Alias) - shortened interface for .asp usage
        /// </summary>
        /// <param name="aComputerName">Computer Name (or IP/Alias)</param>
        /// <param name="aIsNewSession">Flag: 1 - start new Agent session; 0 - Agent session based on already defined rules</param>
        /// <param name="aExecuteAsync">Flag: 1 - start Agent session in async mode; 0 - Agent session in sync mode</param>
        /// <param name="aUsername"></param>
        /// <returns></returns>
        public string StartByComputerNameAndUserName(string aComputerName, bool aIsNewSession, bool aExecuteAsync, string aUsername, int port = -1, bool isNoLabelVersion = true, string additionalInfo = null)
        {
            if (port == -1)
            {
                port = this.Port;
            }
            return
                StartByProcessIdInner(aComputerName, port, aIsNewSession, -1, aExecuteAsync, aUsername, String.Empty, isNoLabelVersion, additionalInfo);
        }

		/// <summary>
		/// Starts Agent session by Computer Name (or IP/Alias) - shortened interface for .asp usage, returning results as an table using AgentInformation class as a single record
		/// </summary>
		/// <param name="aComputerName">Computer Name (or IP/Alias)</param>
		/// <param name="aIsNewSession">Flag: 1 - start new Agent session; 0 - Agent session based on already defined rules</param>
		/// <param name="aExecuteAsync">Flag: 1 - start Agent session in async mode; 0 - Agent session in sync mode</param>
		/// <param name="aUsername">Username to whom to record&router(s) the session. Can be given as Domain\Username or DomainEmail formats</param>
		/// <returns>GenericTable object containing the agent information</returns>
        public List<AgentInformation> StartByComputerNameAndUserName_AgentInfo(string aComputerName, bool aIsNewSession, bool aExecuteAsync, string aUsername, int port = -1)
		{
			if (port == -1)
			{
				port = this.Port;
			}
			// In async mode the list returned here is null and arrives later through AsyncResult.
			return StartByProcessId_AgentInfo(aComputerName, port, aIsNewSession, -1, aExecuteAsync, aUsername, String.Empty);
		}

        /// <summary>
        /// Starts Agent session by Computer Name (or IP/Alias) - shortened interface for .asp usage, returning results as an table using AgentInformation class as a single record
        /// </summary>
        /// <param name="aComputerName">Computer Name (or IP/Alias)</param>
        /// <param name="aIsNewSession">Flag: 1 - start new Agent session; 0 - Agent session based on already defined rules</param>
        /// <param name="aExecuteAsync">Flag: 1 - start Agent session in async mode; 0 - Agent session in sync mode</param>
        /// <param name="aUsername">Username to whom to record&router(s) the session. Can be given as Domain\Username or DomainEmail formats</param>
        /// <param name="additionalInfo">Additional Session's infomation which would be configured/bundled by Vendor determined by specific usage</param>
        /// <returns>GenericTable object containing the agent information</returns>
        public List<AgentInformation> StartByComputerNameAndUserName_AgentInfo(string aComputerName, bool aIsNewSession, bool aExecuteAsync, string aUsername, int port = -1, string additionalInfo = null)
        {
            if (port == -1)
            {
                port = this.Port;
            }
            return StartByProcessId_AgentInfo(aComputerName, port, aIsNewSession, -1, aExecuteAsync, aUsername, String.Empty, additionalInfo);
        }

		/// <summary>
		/// Stop sessions by Computer Name
		/// </summary>
		/// <param name="aComputerName">Computer Name</param>
		/// <param name="aIsStopSession">Flag: 1 -stop session(s); 0 - log off from Agent session(s), but Agent session will continue running</param>
		/// <param name="aExecuteAsync">Flag: 1 - stop Agent session in async mode; 0 - Agent session in sync mode</param>
		/// <param name="aUsername"></param>
		/// <returns>Result: True/False</returns>
        public bool StopByComputerNameAndUserName(string aComputerName, bool aIsStopSession, bool aExecuteAsync, string aUsername, int port = -1, bool isNoLabelVersion = true)
		{
			if (port == -1)
			{
				port = this.Port;
			}
            // The Guid.Empty text, "00000000-0000-0000-0000-000000000000", is sent as the session
            // id because this overload names no session.
            return StopEx(aComputerName, port, aIsStopSession, Guid.Empty.ToString(), aExecuteAsync, aUsername, String.Empty, isNoLabelVersion);
		}

		/// <summary>
		/// Starts Agent session by Process ID
		/// </summary>
		/// <param name="aProcessId">Process ID</param>
		/// <param name="aIsNewSession">Flag: 1 - start new Agent session; 0 - Agent session based on already defined rules</param>
		/// <returns>Created session GUID (in text form); empty string - wrong computer name</returns>
		public string StartByProcessId(int aProcessId, bool aIsNewSession, int port = -1)
		{
			if (port == -1)
			{
				port = this.Port;
			}
			return StartByProcessIdInner(Environment.MachineName, port, aIsNewSession, aProcessId, false, String.Empty, String.Empty);
		}

		/// <summary>
		/// Starts Agent session by Process ID using current session identifier, as well as executing under the same user as current user
		/// </summary>
		/// <param name="aProcessId">Process ID</param>
		/// <param name="aIsNewSession">Flag: 1 - start new Agent session; 0 - Agent session based on already defined rules</param>
		/// <returns>Created session GUID (in text form); empty string - wrong computer name</returns>
		public string StartByProcessIdForCurrentSession(int aProcessId, bool aIsNewSession, int port = -1)
		{
			if (port == -1)
			{
				port = this.Port;
			}
			// Session name and user are read here at call time and sent with the request.
			string userSessionName = RemotingHelper.GetCurrentSessionName();
			string username = RemotingHelper.GetCurrentUsername();

			return StartByProcessIdUserAndSessionName(aProcessId, aIsNewSession, username, userSessionName, port);
		}

		/// <summary>
		/// Starts Agent session by Process ID using provided session identifier, as well as executing under the same user as current user
		/// </summary>
		/// <param name="aProcessId">Process ID</param>
		/// <param name="aIsNewSession">Flag: 1 - start new Agent session; 0 - Agent session based on already defined rules</param>
		/// <param name="aUserName">Username</param>
		/// <param name="aSessionName">User Session name</param>
		/// <returns></returns>
		public string StartByProcessIdUserAndSessionName(int aProcessId, bool aIsNewSession, string aUserName, string aSessionName, int port = -1)
		{
			if (port == -1)
			{
				port = this.Port;
			}
            return StartByProcessIdInner(Environment.MachineName, port, aIsNewSession, aProcessId, false, aUserName, aSessionName);
		}

		/// <summary>
		/// Starts Agent session by Process ID - shortened interface for .asp usage
		/// </summary>
		/// <param name="aProcessId">Process ID</param>
		/// <param name="aIsNewSession">Flag: 1 - start new Agent session; 0 - Agent session based on already defined rules</param>
		/// <param name="executeAsync">Flag: 1 - start Agent session in async mode; 0 - Agent session in sync mode</param>
		/// <param name="username">Name of user who executed this function (will be used for future if a new session needs to be created)</param>
		/// <returns>Created session GUID (in text form); empty string - wrong computer name</returns>
		public string StartByProcessIdShortEx(int aProcessId, bool aIsNewSession, bool executeAsync, string username, int port = -1)
		{
			if (port == -1)
			{
				port = this.Port;
			}
            return StartByProcessIdInner(Environment.MachineName, port, aIsNewSession, aProcessId, executeAsync, username, String.Empty);
		}

		/// <summary>
		/// Starts Agent session by Computer Name (or IP/Alias), returning results as an table using AgentInformation class as a single record
		/// </summary>
		/// <param name="aComputerName">Computer Name (or IP/Alias)</param>
		/// <param name="aIsNewSession">Flag: 1 - start new Agent session; 0 - Agent session based on already defined rules</param>
		/// <param name="port">Port number</param>
		/// <returns>GenericTable object containing the agent information</returns>
        public List<AgentInformation> StartByComputerName_AgentInfo(string aComputerName, bool aIsNewSession, int port = -1, string additionalInfo = null)
        {
            if (port == -1)
            {
                port = this.Port;
            }
            return StartByProcessId_AgentInfo(aComputerName, port, aIsNewSession, -1, false, String.Empty, String.Empty, additionalInfo);
        }
		/// <summary>
		/// Starts available/selected Agent sessions by Computer Name and Process ID, returning results as a table using AgentInformation class as a single record
		/// </summary>
		/// <param name="aComputerName">Computer Name (or IP/Alias)</param>
		/// <param name="aPortNumber">Port number</param>
		/// <param name="aIsNewSession">Flag: 1 - start new Agent session; 0 - Agent session based on already defined rules</param>
		/// <param name="aProcessId">Process ID</param>
		/// <param name="executeAsync">Flag: 1 - start Agent session in async mode; 0 - Agent session in sync mode</param>
		/// <param name="username">Name of user who executed this function (will be used for future if a new session needs to be created)</param>
		/// <param name="sessionName"></param>
		/// <returns>GenericTable object containing the agent information</returns>
        private List<AgentInformation> StartByProcessId_AgentInfo(string aComputerName, int aPortNumber, bool aIsNewSession, int aProcessId, bool executeAsync, string username, string sessionName, string additionalInfo = null)
        {
            List<AgentInformation> result = null;

			if (!executeAsync)
			{
				// Invoke runs the worker on the caller's thread, so remote errors propagate to the
				// caller; Completed and AsyncResult are not touched.
				result = _startByProcessIdAgentInfoAsync.Invoke(aComputerName, aPortNumber, aIsNewSession, aProcessId,
																username, sessionName, additionalInfo);
			}
			else
			{
				// Reset before BeginInvoke: resetting afterwards could erase the result of a call
				// that already finished on the thread pool.
				_completed = false;
				_asyncResult = null;
				// Returns at once; the callback later calls EndInvoke and publishes the result.
				_startByProcessIdAgentInfoAsync.BeginInvoke(aComputerName, aPortNumber, aIsNewSession, aProcessId,
															username, sessionName, additionalInfo, StartByProcessIdAgentInfoCallback, null);
			}

			// Null in async mode.
			return result;
		}

		/// <summary>
		/// Starts Agent session by Computer Name (or IP/Alias)
		/// </summary>
		/// <param name="aComputerName">Computer Name (or IP/Alias)</param>
		/// <param name="aPortNumber">Port number</param>
		/// <param name="aIsNewSession">Flag: 1 - start new Agent session; 0 - Agent session based on already defined rules</param>
		/// <param name="aProcessId">Process ID</param>
		/// <param name="executeAsync">Flag: 1 - start Agent session in async mode; 0 - Agent session in sync mode</param>
		/// <param name="username">Name of user who executed this function (will be used for future if a new session needs to be created)</param>
		/// <param name="sessionName"></param>
		/// <returns>Guid (in text form): empty string - no session</returns>
        private string StartByProcessIdInner(string aComputerName, int aPortNumber, bool aIsNewSession, int aProcessId, bool executeAsync, string username, string sessionName, bool isNoLabelVersion = true, string additionalInfo = null)
		{
            string result = string.Empty;

            // Same sync/async split as StartByProcessId_AgentInfo; async mode returns string.Empty
            // at once.
            if (!executeAsync)
            {
                result = _startByProcessIdAsync.Invoke(aComputerName, aPortNumber, aIsNewSession, aProcessId, username,
                                                       sessionName, isNoLabelVersion, additionalInfo);
            }
            else
            {
                _completed = false;
                _asyncResult = null;
                _startByProcessIdAsync.BeginInvoke(aComputerName, aPortNumber, aIsNewSession, aProcessId, username,
                                                   sessionName, isNoLabelVersion, additionalInfo, StartByProcessIdCallback, null);
            }

            return result;
		}

		private string _StartByProcessId(string aComputerName, int aPortNumber, bool aIsNewSession, int aProcessId, string username, string sessionName, bool isNoLabelVersion = true, string additionalInfo = null)
		{
			string result = string.Empty;
            ISessionControl remoteModule = null;
			try
			{
				// The caller's isNoLabelVersion chooses the module lookup; the AgentInfo and
				// domain-name workers always pass true.
				remoteModule = RemotingHelper.GetRemoteModule<ISessionControl>(aComputerName, aPortNumber, isNoLabelVersion);
                // The computer name both locates the remote module and is sent as an argument.
                result = remoteModule.StartByProcessId(aComputerName, aIsNewSession, aProcessId, username, sessionName, additionalInfo);
			}
			catch (Exception e)
			{
				throw e;
			}

			return result;
		}

        private List<AgentInformation> _StartByProcessIdAgentInfo(string aComputerName, int aPortNumber, bool aIsNewSession, int aProcessId, string username, string sessionName, string additionalInfo = null)
		{
            List<AgentInformation> result = null;
			ISessionControl remoteModule = null;
			try
			{
				// Always true, whatever the public caller asked for.
				remoteModule = RemotingHelper.GetRemoteModule<ISessionControl>(aComputerName, aPortNumber, true);
                result = remoteModule.StartByProcessId_AgentInfo(aComputerName, aIsNewSession, aProcessId, username, sessionName, additionalInfo);
			}
			catch (Exception e)
			{
				throw e;
			}

			return result;
		}

		/// <summary>
		/// Starts Agent session by Domain Name
		/// </summary>
		/// <param name="aDomainName">Domain Name</param>
		/// <param name="aIsNewSession">Flag: 1 - start new Agent session; 0 - Agent session based on already defined rules</param>
		/// <returns>Created session GUID (in text form); empty string - no session</returns>
		public string StartByDomainName(string aDomainName, bool aIsNewSession, int port = -1)
		{
			if (port == -1)
			{
				port = this.Port;
			}
			// Local machine, synchronous, with no relative path, user or session name.
			return StartByDomainNameEx(Environment.MachineName, port, aIsNewSession, aDomainName, String.Empty, false, String.Empty, String.Empty);
		}

		public string StartByDomainNameForCurrentSession(string aDomainName, bool aIsNewSession, int port = -1)
		{
			if (port == -1)
			{
				port = this.Port;
			}
			string userSessionName = RemotingHelper.GetCurrentSessionName();
			string username = RemotingHelper.GetCurrentUsername();

			// As with the process-id variant, session name and user are read at call time.
			return
				StartByDomainNameEx(Environment.MachineName, port, aIsNewSession, aDomainName, String.Empty, false,
									username, userSessionName);
		}

		/// <summary>
		/// Starts Agent session by Domain Name (with relative path to executable included)
		/// </summary>
		/// <param name="aDomainName">Domain Name</param>
		/// <param name="aIsNewSession">Flag: 1 - start new Agent session; 0 - Agent session based on already defined rules</param>
		/// <param name="aRelativePath"></param>
		/// <param name="aPortNumber">Port number</param>
		/// <returns>Created session GUID (in text form); empty string - no session</returns>
		public string StartByDomainNameWithRelativePath(string aDomainName, string aRelativePath, bool aIsNewSession, int port = -1)
		{
			if (port == -1)
			{
				port = this.Port;
			}
            return StartByDomainNameEx(Environment.MachineName, port, aIsNewSession, aDomainName, aRelativePath, false, String.Empty, String.Empty);
		}

		public string StartByDomainNameWithRelativePathForCurrentSession(string aDomainName, string aRelativePath,
																		bool aIsNewSession, int port = -1)
		{
			if (port == -1)
			{
				port = this.Port;
			}
			string userSessionName = RemotingHelper.GetCurrentSessionName();
			string username = RemotingHelper.GetCurrentUsername();

			return
				StartByDomainNameEx(Environment.MachineName, port, aIsNewSession, aDomainName, aRelativePath, false, username,
									userSessionName);
		}

		/// <summary>
		/// Starts Agent session by Domain Name (with relative path to executable included) by specified Computer Name (or IP/Alias)
		/// </summary>
		/// <param name="aComputerName">Computer Name (or IP/Alias)</param>
		/// <param name="aDomainName">Domain Name</param>
		/// <param name="aIsNewSession">Flag: 1 - start new Agent session; 0 - Agent session based on already defined rules</param>
		/// <param name="aRelativePath"></param>
		/// <param name="aPortNumber">Port number</param>
		/// <returns>Created session GUID (in text form); empty string - no session</returns>
		public string StartByComputerNameAndDomainNameWithRelativePath(string aComputerName, string aDomainName,
																		string aRelativePath,
																		bool aIsNewSession, int port = -1)
		{
			if (port == -1)
			{
				port = this.Port;
			}
            return StartByDomainNameEx(aComputerName, port, aIsNewSession, aDomainName, aRelativePath, false, String.Empty, String.Empty);
		}

		/// <summary>
		/// Starts Agent session by Domain Name - shortened interface for .asp usage
		/// </summary>
		/// <param name="aIsNewSession">Flag: 1 - start new Agent session; 0 - Agent session based on already defined rules</param>
		/// <param name="aDomainName">Domain Name</param>
		/// <param name="aRelativePath"></param>
		/// <param name="aPortNumber">Port number</param>
		/// <param name="executeAsync">Flag: 1 - start Agent session in async mode; 0 - Agent session in sync mode</param>
		/// <param name="username">Name of user who executed this function (will be used for future if a new session needs to be created)</param>
		/// <returns>Created session GUID (in text form); empty string - no session</returns>
		public string StartByDomainNameShortEx(bool aIsNewSession, string aDomainName, string aRelativePath, bool executeAsync, string username, int port = -1)
		{
			if (port == -1)
			{
				port = this.Port;
			}
            // The username is forwarded, but no session name is sent.
            return StartByDomainNameEx(Environment.MachineName, port, aIsNewSession, aDomainName, aRelativePath, executeAsync, username, String.Empty);
		}

		/// <summary>
		/// Starts Agent session by Domain Name (with relative path to executable included)
		/// </summary>
		/// <param name="aComputerName">Computer Name (or IP/Alias)</param>
		/// <param name="aPortNumber">Port number</param>
		/// <param name="aIsNewSession">Flag: 1 - start new Agent session; 0 - Agent session based on already defined rules</param>
		/// <param name="aDomainName">Domain Name</param>
		/// <param name="aRelativePath"></param>
		/// <param name="executeAsync">Flag: 1 - start Agent session in async mode; 0 - Agent session in sync mode</param>
		/// <param name="username">Name of user who executed this function (will be used for future if a new session needs to be created)</param>
		/// <param name="sessionName"></param>
		/// <returns>Created session GUID (in text form); empty string - no session</returns>
		public string StartByDomainNameEx(string aComputerName, int aPortNumber, bool aIsNewSession, string aDomainName, string aRelativePath, bool executeAsync, string username, string sessionName)
		{
			
			string result = String.Empty;

			// Same reset-before-BeginInvoke order as the process-id path; async mode returns
			// String.Empty.
			if (!executeAsync)
			{
				result = _startByDomainNameAsync.Invoke(aComputerName, aPortNumber, aIsNewSession, aDomainName, aRelativePath, username, sessionName);
			}
			else
			{
				_completed = false;
				_asyncResult = null;
				_startByDomainNameAsync.BeginInvoke(aComputerName, aPortNumber, aIsNewSession, aDomainName, aRelativePath, username, sessionName, StartByDomainNameCallback, null);
			}

			return result;
		}

		private string _StartByDomainName(string aComputerName, int aPortNumber, bool aIsNewSession, string aDomainName, string aRelativePath, string username, string sessionName)
		{
			string result = string.Empty;
            ISessionControl remoteModule = null;
			try
			{
				remoteModule = RemotingHelper.GetRemoteModule<ISessionControl>(aComputerName, aPortNumber, true);
				result = remoteModule.StartByDomainName(aComputerName, aIsNewSession, aDomainName, aRelativePath, username, sessionName);
			}
			catch (Exception e)
			{
				throw e;
			}

			return result;
		}

		/// <summary>
		/// Stop sessions by Computer Name
		/// </summary>
		/// <param name="aComputerName">Computer Name</param>
		/// <param name="aIsStopSession">Flag: 1 -stop session(s); 0 - log off from Agent session(s), but Agent session will continue running</param>
		/// <param name="aPortNumber">Port number</param>
		/// <returns>Result: True/False</returns>
		public bool StopByComputerName(string aComputerName, bool aIsStopSession, int port = -1,
			bool isNoLabelVersion = true
			)
		{
			if (port == -1)
			{
				port = this.Port;
			}
            // Synchronous, with the Guid.Empty text as session id.
            return StopEx(aComputerName, port, aIsStopSession, Guid.Empty.ToString(), false, String.Empty, String.Empty, isNoLabelVersion);
		}

		/// <summary>
		/// Stops Agent session by session identifier
		/// </summary>
		/// <param name="aSessionId">Session Guid</param>
		/// <param name="aIsStopSession">Flag: 1 -stop session; 0 - log off from Agent session, but Agent session will continue running</param>
		/// <param name="aPortNumber">Port number</param>
		/// <returns>Result: True/False</returns>
		public bool StopBySessionId(string aSessionId, bool aIsStopSession, int port = -1)
		{
			if (port == -1)
			{
				port = this.Port;
			}
			// Stops on the local machine only.
			return StopEx(Environment.MachineName, port, aIsStopSession, aSessionId, false, String.Empty, String.Empty);
		}

		/// <summary>
		/// Stops Agent session by Computer Name and session identifier
		/// </summary>
		/// <param name="aComputerName">Computer Name</param>
		/// <param name="aSessionId">Session Guid</param>
		/// <param name="aIsStopSession">aIsStopSession Flag: 1 -stop session; 0 - log off from Agent session, but Agent session will continue running</param>
		/// <param name="aPortNumber">Port number</param>
		/// <returns>Result: True/False</returns>
		public bool StopByComputerNameAndSessionId(string aComputerName, string aSessionId, bool aIsStopSession, int port = -1)
		{
			if (port == -1)
			{
				port = this.Port;
			}
			return StopEx(aComputerName, port, aIsStopSession, aSessionId, false, String.Empty, String.Empty);
		}

		/// <summary>
		/// Stops Agent session - shortened interface for .asp usage
		/// </summary>
		/// <param name="aIsStopSession">Flag: 1 -stop session; 0 - log off from Agent session, but Agent session will continue running</param>
		/// <param name="aSessionID">Session identifier</param>
		/// <param name="aPortNumber">Port number</param>
		/// <param name="executeAsync">Flag: 1 - stop Agent session in async mode; 0 - Agent session in sync mode</param>
		/// <param name="username">Name of user who executed this function (will be used for future if a new session needs to be created)</param>
		/// <returns>Result: True/False</returns>
		public bool StopShortEx(bool aIsStopSession, string aSessionID, bool executeAsync, string username, int port = -1)
		{
			if (port == -1)
			{
				port = this.Port;
			}
			return StopEx(Environment.MachineName, port, aIsStopSession, aSessionID, executeAsync, username, String.Empty);
		}

		/// <summary>
		/// Stop Agent session
		/// </summary>
		/// <param name="aComputerName">Computer Name (or IP/Alias)</param>
		/// <param name="aPortNumber">Port number</param>
		/// <param name="aIsStopSession">Flag: 1 - stop Agent session; 0 - log off user from Agent Session, but Agent session will continue running</param>
		/// <param name="aSessionID">Session identifier</param>
		/// <param name="executeAsync">Flag: 1 - stop Agent session in async mode; 0 - Agent session in sync mode</param>
		/// <param name="username">Name of user who executed this function (will be used for future if a new session needs to be created)</param>
		/// <param name="sessionName"></param>
		/// <returns>Result: True/False</returns>
        public bool StopEx(string aComputerName, int aPortNumber, bool aIsStopSession, string aSessionID, bool executeAsync, string username, string sessionName, bool isNoLabelVersion = true)
		{
			bool result = false;

			// Async mode returns false at once; the real outcome is the boolean in AsyncResult, or
			// null if the call failed.
			if (!executeAsync)
			{
                result = _stopAsync.Invoke(aComputerName, aPortNumber, aIsStopSession, aSessionID, username, sessionName, isNoLabelVersion);
			}
			else
			{
				_completed = false;
				_asyncResult = null;
                _stopAsync.BeginInvoke(aComputerName, aPortNumber, aIsStopSession, aSessionID, username, sessionName, isNoLabelVersion, StopCallback, null);
			}

			return (result);
		}

        private bool _Stop(string aComputerName, int aPortNumber, bool aIsStopSession, string aSessionId, string username, string sessionName, bool isNoLabelVersion = true)
		{
			bool result = false;
			ISessionControl remoteModule = null;
			try
			{
				// Unlike the domain-name and AgentInfo workers, this one honours the caller's
				// isNoLabelVersion.
				remoteModule = RemotingHelper.GetRemoteModule<ISessionControl>(aComputerName, aPortNumber, isNoLabelVersion);
				result = remoteModule.Stop(aComputerName, aIsStopSession, aSessionId, username, sessionName);
			}
			catch (Exception e)
			{
				throw e;
			}

			return result;
		}

		/// <summary>
		/// Starts local Agent Service process.
		/// </summary>
		/// <returns>result (starting local Agent process as a process)</returns>
		public bool StartAgentProcess()
		{
                // Any exception, such as a missing executable, makes the result false.
                bool toRet = false;
                try
                {
                    Process agentProcess = new Process();
                    agentProcess.StartInfo.FileName = AgentProcessPath;
                    agentProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    agentProcess.StartInfo.CreateNoWindow = true;
                    agentProcess.StartInfo.UseShellExecute = true;
                    agentProcess.Start();

                    // Polls every 200 ms with no time limit: it ends only when a process whose
                    // name starts with CaptureProcName appears or the started process exits. A
                    // capture process already running beforehand ends the wait at once.
                    while (!IsProcessRunning(CaptureProcName) && !agentProcess.HasExited)
                    {
                        System.Threading.Thread.Sleep(200);
                    }
                    // Checked again because the loop may have ended through exit; only the capture
                    // process decides the result, not the started one.
                    toRet = IsProcessRunning(CaptureProcName);
                }
                catch (Exception)
                {
                }

                return toRet;
 		}

        public bool StopAgentProcess()
        {
            bool toRet = true;
            Process[] apProcesses = null;

            try
            {
                apProcesses = Process.GetProcesses();
                foreach (Process theProcess in apProcesses)
                {
                    try
                    {
                        // Prefix match against both names across all processes on the machine, not
                        // only ones started here.
                        if (theProcess.ProcessName.StartsWith(ClientExeName) || theProcess.ProcessName.StartsWith(CaptureProcName))
                        {
                            // Kill does not wait for exit. A refusal such as access denied is not
                            // an InvalidOperationException, so it skips the remaining processes
                            // and the result becomes false.
                            theProcess.Kill();
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        // the process exited after the list was taken
                    }
                }

            }
            catch (Exception)
            {
                // True only means no error escaped; it does not say any process was found.
                toRet = false;
            }

            return toRet;
        }

        public string GetUsersAndSessions(string aComputerName, int aPortNumber, bool executeAsync)
        {
            // Null in async mode, unlike the empty string the start methods return.
            string result = null;

            if (!executeAsync)
            {
                // The worker swallows every error, so a synchronous failure returns an empty
                // string and an async one still completes with a string.
                result = _getUsersAndSessionsAsync.Invoke(aComputerName, aPortNumber);
            }
            else
            {
                _completed = false;
                _asyncResult = null;
                _getUsersAndSessionsAsync.BeginInvoke(aComputerName, aPortNumber, GetUsersAndSessionsCallback, null);
            }

            return result;
        }
        /// <summary>
        /// Same shape as GetUsersAndSessions: null in async mode, an empty string from the worker
        /// on any failure.
        /// </summary>
        public string ExecuteHealthCheck(string aComputerName, int aPortNumber, bool executeAsync)
        {
            string result = null;

            if (!executeAsync)
            {
                result = _executeHealthCheckAsync.Invoke(aComputerName, aPortNumber);
            }
            else
            {
                _completed = false;
                _asyncResult = null;
                _executeHealthCheckAsync.BeginInvoke(aComputerName, aPortNumber, ExecuteHealthCheckCallback, null);
            }
            return result;
        }

        /// <summary>
        /// Reached through _getUsersAndSessionsAsync; an empty string means either a failure or an
        /// empty answer.
        /// </summary>
        public string _GetUsersAndSessions(string aComputerName, int aPortNumber)
        {
            IRemoteActivation remoteModule = null;
            string toRet = string.Empty;
            try
            {
                remoteModule = RemotingHelper.GetRemoteActivationModule(aComputerName, aPortNumber, isNoLabelVersion: true);
                toRet = remoteModule.GetUsersAndSessions();
            }
            catch
            {
            }
            return (toRet);
        }

        /// <summary>
        /// Returns the check results as XML text; an empty string means the check or its
        /// serialization failed.
        /// </summary>
        public string _ExecuteHealthCheck(string aComputerName, int aPortNumber)
        {
            IHealthMonitor remoteModule = null;
            string toRet = string.Empty;
            try
            {
                remoteModule = RemotingHelper.GetRemoteModule<IHealthMonitor>(aComputerName, aPortNumber, isNoLabelVersion: true);
                MonitorCheckResult[] results = remoteModule.ExecuteHealthCheck();

                // The root element is ArrayOfMonitorCheckResult by default; StringWriter reports
                // UTF-16, so the XML declaration says utf-16.
                XmlSerializer serializer = new XmlSerializer(typeof(MonitorCheckResult[]));
                StringBuilder xmlContent = new StringBuilder();
                // Disposing the writer leaves the text in xmlContent.
                using (StringWriter writer = new StringWriter(xmlContent))
                    serializer.Serialize(writer, results);
                toRet = xmlContent.ToString();
            }
            catch
            {
            }
            return (toRet);
        }

        /// <summary>
        /// Hook a handler to a specific dispatcher event
        /// </summary>
        /// <param name="dispatcherEvent">The event to hook</param>
        /// <param name="handler">The event handler method</param>
        public void SubscribeHandler(DispatcherEvents dispatcherEvent, DispatcherEventHandler handler)
        {
            // Duplicates are ignored; delegates compare equal when they share target and method.
            if (!Handlers.ContainsKey(dispatcherEvent))
            {
                Handlers.Add(dispatcherEvent, new List<DispatcherEventHandler>());
            }

            if (!Handlers[dispatcherEvent].Contains(handler))
            {
                Handlers[dispatcherEvent].Add(handler);
            }
        }

        public void UnsubscribeHandler(DispatcherEvents dispatcherEvent, DispatcherEventHandler handler)
        {
            // The event key stays, with an empty list, after its last handler goes; dispatch then
            // loops over nothing.
            if (Handlers.ContainsKey(dispatcherEvent) && Handlers[dispatcherEvent].Contains(handler))
            {
                Handlers[dispatcherEvent].Remove(handler);
            }
        }

        /// <summary>
        /// Global handlers receive every event, after the per-event handlers.
        /// </summary>
        public void SubscribeGlobalHandler(DispatcherEventHandler handler)
        {
            if (!GlobalHandlers.Contains(handler))
            {
                GlobalHandlers.Add(handler);
            }
        }

        public void UnsubscribeGlobalHandler(DispatcherEventHandler handler)
        {
            if (GlobalHandlers.Contains(handler))
            {
                GlobalHandlers.Remove(handler);
            }
        }

        public void EventsDispatcherGlobalHandler(DispatcherEventData eventData)
        {
            // Built once and shared by every handler, so a change one handler makes to the array
            // is seen by those after it.
            object[,] arr = GenerateArrayFromEventData(eventData);

            // Per-event handlers run before global ones; an exception from any handler skips the
            // rest and goes back to the dispatcher.
            if (Handlers.ContainsKey(eventData.DispatcherEvent))
            {
                foreach (DispatcherEventHandler handler in Handlers[eventData.DispatcherEvent])
                {
                    // The event travels as its int value, matching DispatcherEventHandler.
                    handler.Invoke((int)eventData.DispatcherEvent, arr);
                }
            }

            // Subscribing or unsubscribing from inside a handler changes the list being
            // enumerated, and the loop throws.
            foreach (DispatcherEventHandler handler in GlobalHandlers)
            {
                handler.Invoke((int)eventData.DispatcherEvent, arr);
            }
        }
		#endregion
    }
}

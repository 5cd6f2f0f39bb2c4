using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SyreTor.BusinessEntities;
using SyreTor.Modules.Common.Data;

namespace SyreTor.AgentAPI
{
    /// <summary>
    /// The AgentApi implementation
    /// </summary>
    [Guid("77837787-F53D-46D7-9C75-9EF333330510")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    public interface IProxy
    {
        /// <summary>
        /// Agent connection port
        /// </summary>
        int Port { get; }
        /// <summary>
        /// Was the RPC connection performed
        /// </summary>
        bool Completed { get; }
        /// <summary>
        /// Gets the async operation result. If the operation is not completed yet or the execution was synchronous the result will be empty
        /// </summary>
        object AsyncResult { get; }
        /// <summary>
        /// Updates user session information. It should be used by software console which starts session by the ShellExecute method
        /// </summary>
        /// <param name="sessionId">The session Id</param>
        /// <param name="userName">The connected user name</param>
        /// <param name="domainName">The domain name where user resides</param>
        /// <param name="comment">Optional comment</param>
        void UpdateSession(string sessionId, string userName, string domainName, string comment);
        /// <summary>
        /// Updates user session information. It should be used by software console which starts session by the ShellExecute method
        /// </summary>
        /// <param name="sessionId">The session Id</param>
        /// <param name="userName">The connected user name</param>
        /// <param name="domainName">The domain name where user resides</param>
        /// <param name="comment">Optional comment</param>
        /// <param name="aComputerName">The agent's computer name</param>
        /// <param name="aPortNumber">The agent's port number</param>
        void UpdateSession(string sessionId, string userName, string domainName, string comment, string aComputerName, int aPortNumber);

        // starts

        /// <summary>
        /// Starts a new console session of the agent. This version works with computer name as a paramter. and 
        /// for connecting to the local machine, computer name can be either '.' (dot) or empty value. 
        /// </summary>
        /// <param name="aComputerName">The destionation computer name.  For local machine, can be entered as '.' or empty string. The name can be taken either from the current directory (user namespace) or from the computer object</param>
        /// <param name="aIsNewSession">
        /// True if a new session should be started. 
        /// This flag is equal to the flag parameter in the pstart utility.</param>
        /// <param name="port">The destination port of the agent</param>
        /// <param name="isNoLabelVersion">Should replace "_" with sessionID prefix</param>
        /// <param name="additionalInfo">Optional data to be passed to the Observer</param>
        /// <returns>The session id</returns>
        string StartByComputerName(string aComputerName, bool aIsNewSession, int port = -1, bool isNoLabelVersion = true, string additionalInfo = null);

        /// <summary>
        /// Starts a new console session of the agent. This version works with computer name as a paramter. and 
        /// for connecting to the local machine, computer name can be either '.' (dot) or empty value. 
        /// </summary>
        /// <param name="aComputerName">The destionation computer name.  For local machine, can be entered as '.' or empty string. The name can be taken either from the current directory (user namespace) or from the computer object</param>
        /// <param name="aIsNewSession">
        /// True if a new session should be started. 
        /// This flag is equal to the flag parameter in the pstart utility.</param>
        /// <param name="aExecuteAsync">True if connection should be done asynchronously. 
        ///     In this case, to get the result use the AsyncResult and Completed properties</param>
        /// <param name="aUsername">The connection is done using this user name</param>
        /// <param name="port">The destination port of the agent</param>
        /// <param name="isNoLabelVersion">Should replace "_" with sessionID prefix</param>
        /// <param name="additionalInfo">Optional data to be passed to the Observer</param>
        /// <returns>If the connection is synchronous it returns the Session id. </returns>
        string StartByComputerNameAndUserName(string aComputerName, bool aIsNewSession, bool aExecuteAsync, string aUsername,
           int port = -1, bool isNoLabelVersion = true, string additionalInfo = null);

        /// <summary>
        /// Same parameters as the overload above, but without additionalInfo. When a C# caller
        /// passes between four and six arguments, both overloads fit, and the compiler picks this
        /// one because it needs no default filled in. So additionalInfo reaches the agent only
        /// through the longer overload. Because the interface is dual with a fixed Guid, COM
        /// clients bind by member order. Adding, removing or reordering members, including
        /// overloads like this one, breaks clients built against the earlier layout unless the Guid
        /// changes as well.
        /// </summary>
        string StartByComputerNameAndUserName(string aComputerName, bool aIsNewSession, bool aExecuteAsync, string aUsername,
            int port = -1, bool isNoLabelVersion = true);
        /// <summary>
        /// Starts a new console session of the agent. This version works with computer name as a paramter. and 
        /// for connecting to the local machine, computer name can be either '.' (dot) or empty value. 
        /// </summary>
        /// <param name="aComputerName">The destionation computer name.  For local machine, can be entered as '.' or empty string. The name can be taken either from the current directory (user namespace) or from the computer object</param>
        /// <param name="aIsNewSession">
        /// True if a new session should be started. 
        /// This flag is equal to the flag parameter in the pstart utility.</param>
        /// <param name="aExecuteAsync">True if connection should be done asynchronously. 
        ///     In this case, to get the result use the AsyncResult and Completed properties</param>
        /// <param name="aUsername">The connection is done using this user name</param>
        /// <param name="port">The destination port of the agent</param>
        /// <returns>If the connection is synchronous it returns the User name list. </returns>
        List<AgentInformation> StartByComputerNameAndUserName_AgentInfo(string aComputerName, bool aIsNewSession, bool aExecuteAsync,
            string aUsername, int port = -1);

        /// <summary>
        /// Starts a new console session of the agent. This version works with the user SID. This overload is used for 
        /// admin mode observing. 
        /// </summary>
        /// <param name="aProcessId">the process id</param>
        /// <param name="aIsNewSession">
        /// True if a new session should be started. 
        /// This flag is equal to the flag parameter in the pstart utility.</param>
        /// <param name="aUserName">The user name. If the session name is provided this parameter is ignored</param>
        /// <param name="aSessionName">The session name. If this parameter is provided the aUserName parameter is ignored</param>
        /// <param name="port">The destination port of the agent</param>
        /// <returns>The session id</returns>
        string StartByProcessIdUserAndSessionName(int aProcessId, bool aIsNewSession, string aUserName, string aSessionName, int port = -1);


        /// <summary>
        /// Starts a new console session of the agent. This version works with process ID 
        /// </summary>
        /// <param name="aProcessId">the process id</param>
        /// <param name="aIsNewSession">
        /// True if a new session should be started. 
        /// This flag is equal to the flag parameter in the pstart utility.</param>
        /// <param name="port">The destination port of the agent</param>
        /// <returns>The session id</returns>
        string StartByProcessId(int aProcessId, bool aIsNewSession, int port = -1);

        /// <summary>
        /// Starts a new console session of the agent. This version works with process ID 
        /// </summary>
        /// <param name="aProcessId">the process id</param>
        /// <param name="aIsNewSession">
        /// True if a new session should be started. 
        /// This flag is equal to the flag parameter in the pstart utility.</param>
        /// <param name="port">The destination port of the agent</param>
        /// <returns>The session id</returns>
        string StartByProcessIdForCurrentSession(int aProcessId, bool aIsNewSession, int port = -1);


        /// <summary>
        /// Starts the console log by computer name and process id.         
        /// </summary>
        /// <param name="aComputerName">The destionation computer name.  For local machine, can be entered as '.' or empty string. The name can be taken either from the current directory (user namespace) or from the computer object</param>
        /// <param name="aProcessID">The process ID. </param>
        /// <param name="aIsNewSession">
        /// True if a new session should be started. 
        /// This flag is equal to the flag parameter in the pstart utility.</param>
        /// <param name="port">The destination port of the agent</param>
        /// <returns>The session id</returns>
        string StartByComputerNameAndPrcId(string aComputerName, int aProcessID, bool aIsNewSession, int port = -1);
        /// <summary>
        /// Stops session by computer name
        /// </summary>
        /// <param name="aComputerName">The destionation computer name.  For local machine, can be entered as '.' or empty string. The name can be taken either from the current directory (user namespace) or from the computer object</param>
        /// <param name="aIsNewSession">
        /// False = terminates the current session without forcing a new session started. Some monitored processes require an action that spanwns a new process before a new Observer session can launch successfully.
        /// True = stops the Observer session and starts a new one
        /// </param>
        /// <param name="aExecuteAsync">True if connection should be done asynchronously. 
        ///     In this case, to get the result use the AsyncResult and Completed properties</param>
        /// <param name="aUsername">The connection is done using this user name</param>
        /// <param name="port">The destination port of the agent</param>
        /// <param name="isNoLabelVersion">Should replace "_" with sessionID prefix</param>
        /// <returns>True if the operation was succseeded. If the call was asynchronous returns false</returns>
        bool StopByComputerNameAndUserName(string aComputerName, bool aIsNewSession, bool aExecuteAsync, string aUsername, int port = -1,
           bool isNoLabelVersion = true);
        /// <summary>
        /// Stops session by computer name
        /// </summary>
        /// <param name="aComputerName">The destionation computer name.  For local machine, can be entered as '.' or empty string. The name can be taken either from the current directory (user namespace) or from the computer object</param>
        /// <param name="aIsStopSession">
        /// False = terminates the current session without forcing a new session started. Some monitored processes require an action that spanwns a new process before a new Observer session can launch successfully.
        /// True = stops the Observer session and starts a new one
        /// </param>
        /// <param name="port">The destination port of the agent</param>
        /// <param name="isNoLabelVersion">Should replace "_" with sessionID prefix</param>
        /// <returns>True if succseeded</returns>
        bool StopByComputerName(string aComputerName, bool aIsStopSession, int port = -1, bool isNoLabelVersion = true);


        /// <summary>
        /// Stops the session. This overload is used for userless and silent observing. 
        /// </summary>
        /// <param name="aSessionId">The session id</param>
        /// <param name="aIsStopSession">
        /// False = terminates the current session without forcing a new session started. Some monitored processes require an action that spanwns a new process before a new Observer session can launch successfully.
        /// True = stops the Observer session and starts a new one
        /// </param>
        /// <param name="port">The destination port of the agent</param>
        /// <returns>True if succseeded. Returns false if the agent was stopped later than in the specified time.</returns>
        bool StopBySessionId(string aSessionId, bool aIsStopSession, int port = -1);

        /// <summary>
        /// Stops the session.
        /// </summary>
        /// <param name="aSessionId">The session id</param>
        /// <param name="aIsStopSession">
        /// False = terminates the current session without forcing a new session started. Some monitored processes require an action that spanwns a new process before a new Observer session can launch successfully.
        /// True = stops the Observer session and starts a new one
        /// </param>
        /// <param name="port">The destination port of the agent</param>
        /// <returns>True if succseeded. Returns false if the agent was stopped later than in the specified time.</returns>
        bool StopByComputerNameAndSessionId(string aComputerName, string aSessionId, bool aIsStopSession, int port = -1);

        /// <summary>
        /// Stops the session on the given computer and port.
        /// </summary>
        /// <param name="aComputerName">The destionation computer name.  For local machine, can be entered as '.' or empty string.</param>
        /// <param name="aPortNumber">The destination port of the agent</param>
        /// <param name="aIsStopSession">
        /// False = terminates the current session without forcing a new session started.
        /// True = stops the Observer session and starts a new one
        /// </param>
        /// <param name="aSessionID">The session id</param>
        /// <param name="executeAsync">True if connection should be done asynchronously. 
        ///     In this case, to get the result use the AsyncResult and Completed properties</param>
        /// <param name="username">The connection is done using this user name</param>
        /// <param name="sessionName">The session name</param>
        /// <param name="isNoLabelVersion">Should replace "_" with sessionID prefix</param>
        /// <returns>True if the operation was succseeded. If the call was asynchronous returns false</returns>
        bool StopEx(string aComputerName, int aPortNumber, bool aIsStopSession, string aSessionID, bool executeAsync, string username,
            string sessionName, bool isNoLabelVersion = true);

        /// <summary>
        /// Stops the session on the local machine.
        /// </summary>
        /// <param name="aIsStopSession">
        /// False = terminates the current session without forcing a new session started.
        /// True = stops the Observer session and starts a new one
        /// </param>
        /// <param name="aSessionID">The session id</param>
        /// <param name="executeAsync">True if connection should be done asynchronously. 
        ///     In this case, to get the result use the AsyncResult and Completed properties</param>
        /// <param name="username">The connection is done using this user name</param>
        /// <param name="port">The destination port of the agent</param>
        /// <returns>True if the operation was succseeded. If the call was asynchronous returns false</returns>
        bool StopShortEx(bool aIsStopSession, string aSessionID, bool executeAsync, string username, int port = -1);

        /// <summary>
        /// Starts a new console session of the agent. This version works with domain name. 
        /// </summary>
        /// <param name="aDomainName">The user domain name</param>
        /// <param name="aIsNewSession">
        /// True if a new session should be started. 
        /// This flag is equal to the flag parameter in the pstart utility.</param>
        /// <param name="port">The destination port of the agent</param>
        /// <returns>The session id</returns>
        string StartByDomainName(string aDomainName, bool aIsNewSession, int port = -1);

        /// <summary>
        /// Starts a new console session of the agent. This version works with domain name. 
        /// </summary>
        /// <param name="aDomainName">The user domain name</param>
        /// <param name="aIsNewSession">
        /// True if a new session should be started. 
        /// This flag is equal to the flag parameter in the pstart utility.</param>
        /// <param name="port">The destination port of the agent</param>
        /// <returns>The session id</returns>
        string StartByDomainNameForCurrentSession(string aDomainName, bool aIsNewSession, int port = -1);

        /// <summary>
        /// Starts a new console session of the agent. This version works with domain name and computer name. 
        /// </summary>
        /// <param name="aComputerName">The destionation computer name.  For local machine, can be entered as '.' or empty string. The name can be taken either from the current directory (user namespace) or from the computer object</param>
        /// <param name="aDomainName">The user domain name</param>
        /// <param name="aRelativePath">The relative path. This parameter will be appended to the domain name or SID</param>
        /// <param name="aIsNewSession">
        /// True if a new session should be started. 
        /// This flag is equal to the flag parameter in the pstart utility.</param>
        /// <param name="port">The destination port of the agent</param>
        /// <returns>The session id</returns>
        string StartByComputerNameAndDomainNameWithRelativePath(string aComputerName, string aDomainName, string aRelativePath, bool aIsNewSession,
            int port = -1);

        /// <summary>
        /// Starts a new console session of the agent. This version works with domain name. 
        /// </summary>
        /// <param name="aDomainName">The user domain name</param>
        /// <param name="aRelativePath">Just another subkey of the HKCU. This parameter was used for Administrator-mode observing</param>
        /// <param name="aIsNewSession">
        /// True if a new session should be started. 
        /// This flag is equal to the flag parameter in the pstart utility.</param>
        /// <param name="port">The destination port of the agent</param>
        /// <returns>The session id</returns>
        string StartByDomainNameWithRelativePath(string aDomainName, string aRelativePath,
            bool aIsNewSession, int port = -1);

        /// <summary>
        /// Starts a new console session of the agent. This version works with domain name. 
        /// </summary>
        /// <param name="aDomainName">The user domain name</param>
        /// <param name="aRelativePath">Just another subkey of the HKCU. This parameter was used for Administrator-mode observing</param>
        /// <param name="aIsNewSession">
        /// True if a new session should be started. 
        /// This flag is equal to the flag parameter in the pstart utility.</param>
        /// <param name="port">The destination port of the agent</param>
        /// <returns>The session id</returns>
        string StartByDomainNameWithRelativePathForCurrentSession(string aDomainName, string aRelativePath,
        bool aIsNewSession, int port = -1);

        /// <summary>
        /// Starts a new console session of the agent. This version works with domain name. 
        /// </summary>
        /// <param name="aComputerName">The destionation computer name.  For local machine, can be entered as '.' or empty string. The name can be taken either from the current directory (user namespace) or from the computer object</param>
        /// <param name="aPortNumber">The destination port of the agent</param>
        /// <param name="aIsNewSession">
        /// True if a new session should be started. 
        /// This flag is equal to the flag parameter in the pstart utility.</param>
        /// <param name="aDomainName">The user domain name</param>
        /// <param name="aRelativePath">Just another subkey of the HKCU. This parameter was used for Administrator-mode observing</param>
        /// <param name="executeAsync">True if connection should be done asynchronously. 
        ///     In this case, to get the result use the AsyncResult and Completed properties</param>
        /// <param name="username">The connection is done using this user name</param>
        /// <param name="sessionName">The session name. This parameter is used in User-less observing. To know what observing mode is used for the session, 
        /// use the SessionsView.GetMonitorRecord method</param>
        /// <returns>If the connection is synchronous it returns the Session id. </returns>
        string StartByDomainNameEx(string aComputerName, int aPortNumber, bool aIsNewSession,
           string aDomainName, string aRelativePath, bool executeAsync, string username, string sessionName);
        /// <summary>
        /// Shorter form of StartByDomainNameEx. It takes no computer name and no session name, and
        /// the port is optional. A port of -1 follows the same default convention as the other
        /// members. Keep the parameter order stable: COM clients that call through the dual
        /// interface pass arguments by position.
        /// </summary>
        string StartByDomainNameShortEx(bool aIsNewSession,
            string aDomainName, string aRelativePath, bool executeAsync, string username, int port = -1);
        /// <summary>
        /// Starts the agent process
        /// </summary>
        /// <returns>true if the process is started successfully or is already running otherwise false</returns>
        bool StartAgentProcess();
        /// <summary>
        /// Stops the agent process
        /// </summary>
        /// <returns>true if the process is stopped successfully otherwise false</returns>
        bool StopAgentProcess();
        /// <summary>
        /// Gets the user and sessions information from the agent.
        /// </summary>
        /// <param name="aComputerName">Computer name</param>
        /// <param name="aPortNumber">Port number</param>
        /// <param name="executeAsync">Should the method work asynchronously</param>
        /// <returns>XML with the result</returns>
        string GetUsersAndSessions(string aComputerName, int aPortNumber, bool executeAsync);
        /// <summary>
        /// Call the method on the agent
        /// </summary>
        /// <param name="aComputerName">Computer name</param>
        /// <param name="aPortNumber">Port number</param>
        /// <param name="executeAsync">Should the method work asynchronously</param>
        /// <returns>XML with the result</returns>
        string ExecuteHealthCheck(string aComputerName, int aPortNumber, bool executeAsync);

        /// <summary>
        /// Subscriptions for an event
        /// </summary>
        /// <param name="dispatcherEvent">Event type</param>
        /// <param name="handler">Event handler</param>
        void SubscribeHandler(DispatcherEvents dispatcherEvent, DispatcherEventHandler handler);
        /// <summary>
        /// Unsubscriptions for an event
        /// </summary>
        /// <param name="dispatcherEvent">Event type</param>
        /// <param name="handler">Event handler</param>
        void UnsubscribeHandler(DispatcherEvents dispatcherEvent, DispatcherEventHandler handler);
        /// <summary>
        /// Subscriptions for a Global event
        /// </summary>
        /// <param name="handler">Global event handler</param>
        void SubscribeGlobalHandler(DispatcherEventHandler handler);
        /// <summary>
        /// Unsubscriptions for a Global event
        /// </summary>
        /// <param name="handler">Global event handler</param>
        void UnsubscribeGlobalHandler(DispatcherEventHandler handler);
    }

    /// <summary>
    /// Option bits for the object-safety contract that COM hosts query. Each member is a distinct
    /// power of two, so values combine with bitwise OR, and a host tests one option with AND. For
    /// example, 0x1 | 0x2 = 0x3 sets both untrusted-caller and untrusted-data, and 0x3 &amp; 0x2 !=
    /// 0 confirms the data option. The numeric values are part of the COM contract and must not be
    /// renumbered.
    /// </summary>
    [ComVisible(true), Serializable]
    public enum ObjectSafetyOptions
    {
        /// <summary>
        /// Bit 0 (value 1). Hosts read this bit when checking whether scripting calls on the
        /// interface are permitted.
        /// </summary>
        INTERFACESAFE_FOR_UNTRUSTED_CALLER = 0x1,
        /// <summary>
        /// Bit 1 (value 2). It can be set independently of bit 0; hosts check the two separately.
        /// </summary>
        INTERFACESAFE_FOR_UNTRUSTED_DATA = 0x2,
        /// <summary>
        /// Bit 2 (value 4). It is independent of the untrusted-caller and untrusted-data bits.
        /// </summary>
        INTERFACE_USES_DISPEX = 0x4,
        /// <summary>
        /// Bit 3 (value 8). All four bits together give 0xF, which is the largest mask this enum
        /// can express.
        /// </summary>
        INTERFACE_USES_SECURITY_MANAGER = 0x8
    }
}

using System;

/// <summary>
/// Types declarations for Proxy class
/// </summary>
namespace SyreTor.AgentAPI
{
	/// <summary>
	/// Anonymous delegate declaration for calling remote ProxyImpl.StartByProcessId
	/// </summary>
	public delegate Guid ExecuteStartDelegateByProcessId(string aComputerName, bool aIsIncludeSession, int aProcessId);
	/// <summary>
	/// Anonymous delegate declaration for calling remote ProxyImpl.StartByDomain
	/// </summary>
	public delegate Guid ExecuteStartDelegateByDomain(string aComputerName, bool aIsIncludeSession, string aDomain, string aRelativePath);
	/// <summary>
	/// Anonymous delegate declaration for calling remote ProxyImpl.StopBySessionId
	/// </summary>
	public delegate void ExecuteStopDelegate(string aComputerName, bool aIsIncludeSession, string aSessionId);
	/// <summary>
	/// Action Enum
	/// </summary>
	public enum Actions
	{
		/// <summary>
		/// Start Action
		/// </summary>
		Start = 0,
		/// <summary>
		/// Stop Action
		/// </summary>
		Stop = 1,
	}

	/// <summary>
	/// fields is an n×2 array, column 0 names and column 1 values, in the order
	/// GenerateArrayFromEventData builds; dispatcherEvent is the DispatcherEvents value as int.
	/// </summary>
	public delegate void DispatcherEventHandler(int dispatcherEvent, object[,] fields);
}

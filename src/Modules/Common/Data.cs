using System;
using System.Collections.Generic;

namespace SyreTor.Modules.Common.Data
{
	/// <summary>
	/// The events the Agent raises.
	/// </summary>
	public enum DispatcherEvents
	{
		SessionStarted = 0,
		SessionStopped = 1,
		SessionUpdated = 2,
	}

	/// <summary>
	/// One named value of an Agent event.
	/// </summary>
	[Serializable]
	public class DispatcherEventField
	{
		public string FieldName { get; set; }

		public object FieldValue { get; set; }
	}

	/// <summary>
	/// An event raised by the Agent, with its fields.
	/// </summary>
	[Serializable]
	public class DispatcherEventData
	{
		public DispatcherEvents DispatcherEvent { get; set; }

		public List<DispatcherEventField> Fields { get; set; }
	}
}

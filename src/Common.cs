/*
 * Holds remoting constants and checks whether a type is registered as a well-known remoting
 * service type.
 */
using System;
using System.Runtime.Remoting;

namespace SyreTor.AgentAPI
{
	internal class Common
	{
		// This property is needed for reverse compatibility.
		public const string AgentObjectUri = "AgentBridge.rem";

		public const string AgentPortSetting = "AgentPort";

       	static public bool IsConfigured(Type serviceType)
		{
			WellKnownServiceTypeEntry[] objs = RemotingConfiguration.GetRegisteredWellKnownServiceTypes();
			bool toRet = false;
			// Stops at the first entry whose type matches, so an empty registration list yields
			// false.
			foreach (WellKnownServiceTypeEntry obj in objs)
			{
				if (obj.ObjectType == serviceType)
				{
					toRet = true;
					break;
				}
			}

			return (toRet);
		}
	}
}

using System;
using System.Runtime.InteropServices;

namespace SyreTor.AgentAPI
{
	public class ObjectSafety : MarshalByRefObject, IObjectSafety 
	{
		
		/// <summary>
		/// Never changed after construction, so every query reports these same two flags.
		/// </summary>
		private ObjectSafetyOptions m_options = ObjectSafetyOptions.INTERFACESAFE_FOR_UNTRUSTED_CALLER | ObjectSafetyOptions.INTERFACESAFE_FOR_UNTRUSTED_DATA; //0x3

		/// <summary>
		/// This method is called by the calling application in order 
		/// to ask whether it is safe to trust the object.
		/// Any safety criteria may be included, here is a trivial one; to 
		/// specify that the interface is safe for untrusted use.
		/// </summary>
		/// <param name="iid">Interface Identifier</param>
		/// <param name="pdwSupportedOptions">The safety Options supported</param>
		/// <param name="pdwEnabledOptions">The safety Options enabled</param>
		/// <returns>Hresult</returns>
		public int GetInterfaceSafetyOptions(ref Guid iid, out int pdwSupportedOptions, out int pdwEnabledOptions)
		{
			// Supported and enabled report the same mask, whatever iid is asked about.
			pdwSupportedOptions = (int)m_options;
			pdwEnabledOptions = (int)m_options;

			return 0;
		}

		/// <summary>
		/// This method is called by the calling application when they 
		/// ask you to set the safety of the object to their preferences.
		/// </summary>
		/// <param name="iid">Interface identifier</param>
		/// <param name="dwOptionSetMask">Safety options to set</param>
		/// <param name="dwEnabledOptions">Safety options to enable</param>
		/// <returns>Hresult</returns>
		public int SetInterfaceSafetyOptions(ref Guid iid, int dwOptionSetMask, int dwEnabledOptions)
		{
			// Always reports success (0); neither argument alters m_options.
			return 0;
		}
	}
}

/*
 * Declares the imported COM IObjectSafety interface, through which a host reads and sets an
 * object's safety options.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SyreTor.AgentAPI
{
	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("CB5BDC81-93C1-11CF-8F20-00805F2CD064")]
	public interface IObjectSafety 
	{
		/// <summary>
		/// PreserveSig makes the HRESULT come back as an int instead of an exception.
		/// </summary>
		[MethodImpl(MethodImplOptions.PreserveSig)]
		int GetInterfaceSafetyOptions(ref Guid iid,out int pdwSupportedOptions,out int pdwEnabledOptions);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int SetInterfaceSafetyOptions(ref Guid iid,int dwOptionSetMask,int dwEnabledOptions);
	}
}

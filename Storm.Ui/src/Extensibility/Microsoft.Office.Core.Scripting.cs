/*
 * Declares COM interop types so managed code can talk to an existing COM host through its add-in
 * connection interface and its command bar objects. Each ComImport interface is bound by its Guid
 * to an interface the COM side already defines, so none of them has a managed implementation here;
 * calls go through runtime-generated stubs. The two enums give the integer codes passed into the
 * connection and disconnection callbacks. Names, Guids, DispIds and numeric values must stay
 * identical to the COM definitions, because the runtime matches on them.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

//*********************************************************************************************

namespace Extensibility
{
    //=============================================================
    [
	ComImport,
	Guid("B65AD801-ABAF-11D0-BB8B-00A0C90F2744")
	]
	public interface IDTExtensibility2
	{
		/// <summary>
		/// InternalCall with the Runtime code type marks each member as supplied by the interop
		/// layer. IDispatch arguments arrive as late-bound objects, and custom is an array passed
		/// by reference.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		[DispId(1)]
        void OnConnection([In, MarshalAs(UnmanagedType.IDispatch)] object Application, [In] ext_ConnectMode ConnectMode, [In, MarshalAs(UnmanagedType.IDispatch)] object AddInInst, [In] ref Array custom);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(2)]
        void OnDisconnection([In] ext_DisconnectMode RemoveMode, [In] ref Array custom);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(3)]
        void OnAddInsUpdate([In] ref Array custom);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(4)]
        void OnStartupComplete([In] ref Array custom);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(5)]
        void OnBeginShutdown([In] ref Array custom);
	}

    //=============================================================
    [
	Guid("289E9AF1-4973-11D1-AE81-00A0C90F26F4")
	]
	public enum ext_ConnectMode
	{
		/// <summary>
		/// These values are marshaled as plain integers, so each number must match the host's code
		/// for that mode.
		/// </summary>
		ext_cm_AfterStartup = 0,
		ext_cm_Startup = 1,
		ext_cm_External = 2,
		ext_cm_CommandLine = 3,
		ext_cm_Solution = 4,
		ext_cm_UISetup = 5,
	}

    //=============================================================
    [
	Guid("289E9AF2-4973-11D1-AE81-00A0C90F26F4")
	]
	public enum ext_DisconnectMode
	{
		/// <summary>
		/// The same rule applies here: the integer, not the name, is what crosses the COM boundary.
		/// </summary>
		ext_dm_HostShutdown = 0,
		ext_dm_UserClosed = 1,
		ext_dm_UISetupComplete = 2,
		ext_dm_SolutionClosed = 3,
	}
}

namespace Microsoft.Office.Core
{
    //=============================================================
    [
	ComImport,
	Guid("000C0304-0000-0000-C000-000000000046")
	]
	public interface CommandBar : _IMsoOleAccDispObj
    {
        /// <summary>
        /// The large DispIds identify each member for dispatch calls and must be copied exactly
        /// rather than renumbered.
        /// </summary>
        [DispId(1610874883)]
        CommandBarControls Controls { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// Every argument is optional and marshaled as a VARIANT; C# callers may omit any of them,
        /// and an omitted object argument is passed as Type.Missing.
        /// </summary>
        [DispId(1610874887)]
        [return: MarshalAs(UnmanagedType.Interface)]
        CommandBarControl FindControl([In, Optional, MarshalAs(UnmanagedType.Struct)] object Type, [In, Optional, MarshalAs(UnmanagedType.Struct)] object Id, [In, Optional, MarshalAs(UnmanagedType.Struct)] object Tag, [In, Optional, MarshalAs(UnmanagedType.Struct)] object Visible, [In, Optional, MarshalAs(UnmanagedType.Struct)] object Recursive);
        /// <summary>
        /// Name crosses the boundary as a BSTR in both directions.
        /// </summary>
        [DispId(1610874894)]
        string Name { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(1610874910)]
        bool Visible { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; [param: In] [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] set; }
    }

    //=============================================================
    [
	ComImport,
	Guid("000C0308-0000-0000-C000-000000000046")
	]
	public interface CommandBarControl : _IMsoOleAccDispObj
    {
        /// <summary>
        /// Enabled is the only member declared for controls, so no other control member can be
        /// reached through this interface.
        /// </summary>
        [DispId(1610874890)]
        bool Enabled { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; [param: In] [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] set; }
    }
}

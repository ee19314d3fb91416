/*
 * Declares the COM contracts that let the driver run inside the presentation host as an add-in.
 * Some interfaces are imported from the host by fixed GUID and dispatch ID, and others are exposed
 * to the host and to outside clients. The imported ones carry connection-lifecycle events, a
 * request for ribbon markup, and a ribbon handle that can force the host to re-query callbacks.
 * The exposed ones answer the host's ribbon queries and button clicks, and let automation clients
 * connect, disconnect and read status.
 */
using System;
using Microsoft.Win32;

namespace Rensaren.Driver
{
    /// <summary>
    /// This crosses COM as its underlying integer, so member order sets the values: AfterStartup is
    /// 0 and CommandLine is 3, and reordering would misread the mode the host sends.
    /// </summary>
    public enum ConnectMode { AfterStartup, Startup, External, CommandLine }
    /// <summary>
    /// HostShutdown is 0 and UserClosed is 1, as received from the host; the order must stay fixed.
    /// </summary>
    public enum DisconnectMode { HostShutdown, UserClosed }

    /// <summary>
    /// With ComImport, a cast of a host object succeeds only if this GUID matches the host's
    /// interface. Because the interface is dual, both method order (for vtable calls) and DispIds
    /// (for dispatch calls) must stay as declared.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.GuidAttribute("B65AD801-ABAF-11D0-BB8B-00A0C90F2744")]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FDual | System.Runtime.InteropServices.TypeLibTypeFlags.FDispatchable)]
    public interface IDTExtensibility2
    {
        /// <summary>
        /// The application and add-in instance arrive as IDispatch references, and custom is a
        /// by-reference SAFEARRAY of VARIANTs, matching the host's signature.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1)]
        void OnConnection([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object application, ConnectMode connectMode, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object addInInstance, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.SafeArray, SafeArraySubType = System.Runtime.InteropServices.VarEnum.VT_VARIANT)] ref Array custom);
        [System.Runtime.InteropServices.DispId(2)]
        void OnDisconnection(DisconnectMode removeMode, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.SafeArray, SafeArraySubType = System.Runtime.InteropServices.VarEnum.VT_VARIANT)] ref Array custom);
        [System.Runtime.InteropServices.DispId(3)]
        void OnAddInsUpdate([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.SafeArray, SafeArraySubType = System.Runtime.InteropServices.VarEnum.VT_VARIANT)] ref Array custom);
        [System.Runtime.InteropServices.DispId(4)]
        void OnStartupComplete([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.SafeArray, SafeArraySubType = System.Runtime.InteropServices.VarEnum.VT_VARIANT)] ref Array custom);
        [System.Runtime.InteropServices.DispId(5)]
        void OnBeginShutdown([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.SafeArray, SafeArraySubType = System.Runtime.InteropServices.VarEnum.VT_VARIANT)] ref Array custom);
    }

    /// <summary>
    /// This interface is dispatch-only, so the host binds by DispId: Id, Context and Tag map to IDs
    /// 1 to 3 whatever their declaration order.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("000C0395-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface IRibbonControl
    {
        [System.Runtime.InteropServices.DispId(1)]
        string Id { get; }
        [System.Runtime.InteropServices.DispId(2)]
        object Context { get; }
        [System.Runtime.InteropServices.DispId(3)]
        string Tag { get; }
    }

    /// <summary>
    /// Invalidate makes the host query every ribbon callback again, while InvalidateControl limits
    /// that to the control with the given ID.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("000C03A7-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface IRibbonUI
    {
        [System.Runtime.InteropServices.DispId(1)]
        void Invalidate();
        [System.Runtime.InteropServices.DispId(2)]
        void InvalidateControl(string controlId);
    }

    /// <summary>
    /// The host asks an implementer for its ribbon markup through GetCustomUI, passing the ID of
    /// the ribbon being loaded.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("000C0396-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface IRibbonExtensibility
    {
        [System.Runtime.InteropServices.DispId(1)]
        string GetCustomUI(string ribbonId);
    }

    /// <summary>
    /// This is exposed to COM clients as IDispatch. State is a string rather than ConnectionState,
    /// so a client reads a text value.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface IDriverAutomation
    {
        [System.Runtime.InteropServices.DispId(1)]
        void Connect();
        [System.Runtime.InteropServices.DispId(2)]
        void Disconnect();
        [System.Runtime.InteropServices.DispId(3)]
        string State { get; }
        [System.Runtime.InteropServices.DispId(4)]
        string Message { get; }
    }

    /// <summary>
    /// No DispIds are set, so the runtime assigns them, and callers binding by member name must use
    /// exactly these names. The getters are asked afresh each time the host queries, including
    /// after an invalidation.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface IRibbonCallbacks
    {
        /// <summary>
        /// The ribbon arrives as a plain object; calling Invalidate on it needs a cast to
        /// IRibbonUI.
        /// </summary>
        void Ribbon_Load(object ribbon);
        string GetStatusLabel(IRibbonControl control);
        string GetStatusScreentip(IRibbonControl control);
        string GetStatusSupertip(IRibbonControl control);
        bool GetConnectEnabled(IRibbonControl control);
        bool GetDisconnectEnabled(IRibbonControl control);
        void OnConnect(IRibbonControl control);
        void OnDisconnect(IRibbonControl control);
    }
}

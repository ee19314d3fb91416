using System;
using System.Runtime.InteropServices;
using Rensaren.Driver;
using Microsoft.Office.Interop.PowerPoint;

namespace Rensaren.PowerPointDriver {
    /// <summary>
    /// The class PowerPoint creates by its ProgId when it loads the add-in. It only wires PowerPoint
    /// to the shared shell: the host over the application, the shell over the embedded ribbon, and
    /// every ribbon callback and shutdown call forwarded to the shell.
    /// </summary>
    [ComVisible(true)]
    [Guid("5B8E2F14-3C6A-4D7B-9E21-7A4C0D9F3B62")]
    [ProgId("Rensaren.PowerPointDriver")]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class Connect : IDTExtensibility2, IRibbonExtensibility, IRibbonCallbacks {
        /// <summary>The logical name the project file gives the ribbon definition.</summary>
        private const string RibbonResource = "Rensaren.PowerPointDriver.Ribbon.xml";

        private readonly AddInShell _shell = new AddInShell(typeof(Connect).Assembly, RibbonResource);
        private PowerPointHost _host;

        public void OnConnection(object application, ConnectMode connectMode, object addInInstance, ref Array custom) {
            _host = new PowerPointHost((Application)application);
            _shell.Connect(_host, addInInstance);
            // The host needs the connection only to forget an earlier verdict when a presentation
            // arrives, so it is handed in once the shell has made it.
            _host.Attach(_shell.Connection);
        }

        public void OnDisconnection(DisconnectMode removeMode, ref Array custom) {
            _shell.Disconnect();
            if (_host != null) _host.Detach();
        }

        public void OnAddInsUpdate(ref Array custom) { }

        public void OnStartupComplete(ref Array custom) { }

        public void OnBeginShutdown(ref Array custom) { _shell.BeginShutdown(); }

        public string GetCustomUI(string ribbonId) { return _shell.CustomUI(); }

        public void Ribbon_Load(object ribbon) { _shell.RibbonLoaded(ribbon); }

        public string GetStatusLabel(IRibbonControl control) { return _shell.StatusLabel(); }

        public string GetStatusScreentip(IRibbonControl control) { return AddInShell.StatusScreentip; }

        public string GetStatusSupertip(IRibbonControl control) { return _shell.StatusSupertip(); }

        public bool GetConnectEnabled(IRibbonControl control) { return _shell.ConnectEnabled(); }

        public bool GetDisconnectEnabled(IRibbonControl control) { return _shell.DisconnectEnabled(); }

        public void OnConnect(IRibbonControl control) { _shell.PressConnect(); }

        public void OnDisconnect(IRibbonControl control) { _shell.PressDisconnect(); }
    }
}

using System;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Word;
using Rensaren.Driver;

namespace Rensaren.WordDriver
{
    /// <summary>
    /// The class Word creates by its ProgId when it loads the add-in. It stands the shell up over
    /// Word's application and hands every ribbon callback and the shutdown calls on to it.
    /// </summary>
    [ComVisible(true)]
    [Guid("5C3A9E27-4B1D-4F6A-9D8E-7A21C0B4E913")]
    [ProgId("Rensaren.WordDriver")]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class Connect : IDTExtensibility2, IRibbonExtensibility, IRibbonCallbacks
    {
        // The LogicalName the project file gives the ribbon definition.
        private const string RibbonResource = "Rensaren.WordDriver.Ribbon.xml";

        private AddInShell _shell;

        public void OnConnection(object application, ConnectMode connectMode, object addInInstance, ref Array custom)
        {
            WordHost host = new WordHost((Application)application);
            _shell = new AddInShell(typeof(Connect).Assembly, RibbonResource);
            _shell.Connect(host, addInInstance);
            // The host reports documents that arrive to the connection the shell made.
            host.Attach(_shell.Connection);
        }

        public void OnDisconnection(DisconnectMode removeMode, ref Array custom)
        {
            if (_shell != null) _shell.Disconnect();
        }

        public void OnAddInsUpdate(ref Array custom) { }

        public void OnStartupComplete(ref Array custom) { }

        public void OnBeginShutdown(ref Array custom)
        {
            if (_shell != null) _shell.BeginShutdown();
        }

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

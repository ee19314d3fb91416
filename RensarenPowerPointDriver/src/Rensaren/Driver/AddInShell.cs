using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using Rensaren.Driver.Core;

namespace Rensaren.Driver {
    /// <summary>
    /// The add-in's ribbon and its connect/disconnect buttons. It holds no session of its own: the
    /// DriverConnection owns the pipe and Automation exposes the same connection to scripts.
    /// </summary>
    internal sealed class AddInShell {
        /// <summary>The assembly the embedded ribbon definition and the version are read from.</summary>
        private readonly Assembly _assembly;
        /// <summary>
        /// Name of the manifest resource CustomUI reads; a name that matches no resource gives a
        /// null stream, and the StreamReader constructor then throws.
        /// </summary>
        private readonly string _ribbonResource;

        public AddInShell(Assembly assembly, string ribbonResource) {
            _assembly = assembly;
            _ribbonResource = ribbonResource;
        }

        public DriverConnection Connection { get; private set; }

        /// <summary>
        /// The version the hello carries, taken from the informational version attribute the build
        /// declares.
        /// </summary>
        public string Version {
            get {
                // Without the attribute the hello reports "0.0.0" rather than failing.
                var informational = _assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                return informational != null ? informational.InformationalVersion : "0.0.0";
            }
        }

        /// <summary>
        /// Stands up the ribbon's session, not yet connected. This creates the hidden control that
        /// every later marshalling hop goes through, so it happens on the thread the add-in is
        /// connected on. Nothing in it contacts Rensaren; the first Connect does.
        /// </summary>
        public void Connect(IDriverHost host, object addInInstance) {
            // CreateControl forces the handle onto the calling thread now, so BeginInvoke later
            // marshals back here even though the control has no parent window.
            _ui = new Control();
            _ui.CreateControl();

            // OnMain is handed in so the core never touches Windows Forms; endpoints and dialing
            // are injected the same way.
            Connection = new DriverConnection(host, Version, OnMain, HubPipe.Endpoints, HubPipe.Dial);
            Connection.Changed += Invalidate;

            // Scripts reach the connection through the add-in instance's Object property.
            addInInstance.GetType().InvokeMember(
                "Object",
                BindingFlags.SetProperty,
                null, addInInstance, new object[] { new Automation(Connection) });
        }

        /// <summary>Stops the session and releases the UI proxy. Called once, when the host drops the
        /// add-in.</summary>
        public void Disconnect() {
            // Connect may never have run, so Connection and _ui can both still be null here.
            if (Connection != null)
                Connection.Disconnect();
            if (_ui != null)
                _ui.Dispose();
        }

        /// <summary>The host is shutting down: the session is closed.</summary>
        public void BeginShutdown() {
            // The UI proxy is left alone here; only Disconnect disposes it.
            if (Connection != null)
                Connection.Disconnect();
        }

        /// <summary>The embedded ribbon the host asks for while the add-in is switched on.</summary>
        public string CustomUI() {
            using (var stream = _assembly.GetManifestResourceStream(_ribbonResource))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        /// <summary>The ribbon hands us its IRibbonUI on load, which is the only handle the add-in is
        /// given for asking it to repaint later.</summary>
        public void RibbonLoaded(object ribbon) {
            // A ribbon object that is not an IRibbonUI leaves _ribbon null, and Invalidate then
            // does nothing.
            _ribbon = ribbon as IRibbonUI;
        }

        public string StatusLabel() {
            // Before Connect there is no connection, so the label shows the not-connected state
            // with no version refusal and no warning.
            if (Connection == null)
                return Messages.StatusLabel(ConnectionState.NotConnected, false, false);
            return Messages.StatusLabel(
                Connection.State, Connection.RefusedForVersion, Connection.Warning != null);
        }

        /// <summary>
        /// What a hover over the status row reads. A warning outranks the message it sits beside: the
        /// message is about the session, the warning is about a document the session cannot use.
        /// </summary>
        public string StatusSupertip() {
            // An empty string rather than null, so the ribbon always gets text.
            if (Connection == null)
                return "";
            return Connection.Warning ?? Connection.Message;
        }

        public bool ConnectEnabled() {
            // Connect stays enabled after Refused or NotFound, so the user can retry; only a live
            // or pending session disables it.
            return Connection != null
                && Connection.State != ConnectionState.Connected
                && Connection.State != ConnectionState.Connecting;
        }

        public bool DisconnectEnabled() {
            return Connection != null && Connection.State == ConnectionState.Connected;
        }

        public void PressConnect() {
            if (Connection != null)
                Connection.Connect();
        }

        public void PressDisconnect() {
            if (Connection != null)
                Connection.Disconnect();
        }

        /// <summary>
        /// Runs one operation on the add-in's own main thread. The proxy control already exists on
        /// that thread (CreateControl), so BeginInvoke needs no parent window. False only when the
        /// control is gone.
        /// </summary>
        private bool OnMain(Action action) {
            try {
                // A disposed control would throw from BeginInvoke; checking first reports false
                // without relying on the exception.
                if (_ui.IsDisposed) return false;
                // BeginInvoke queues the action and returns, so a pipe thread never waits on the
                // main thread.
                _ui.BeginInvoke(action);
                return true;
            } catch (InvalidOperationException) {
                return false;   // the control is mid-teardown
            }
        }

        private void Invalidate() {
            // The ribbon may not be there yet (or any more) — there is simply nothing left to repaint,
            // and the state it reflects is still correct the next time it is read.
            try { if (_ribbon != null) _ribbon.Invalidate(); }
            catch (COMException) { }
        }

        // A control that lives on the add-in's thread, because Control.BeginInvoke marshals through
        // it: callbacks from the pipe arrive on another thread, and the ribbon must be called on the
        // add-in's own.
        private Control _ui;

        /// <summary>
        /// Set only by RibbonLoaded; null until the ribbon has loaded.
        /// </summary>
        private IRibbonUI _ribbon;

        /// <summary>Hover label for the status row.</summary>
        public const string StatusScreentip = "Ассистент Rensaren";
    }
}

/*
 * Bridges the host's add-in callbacks to a DriverConnection. Connect builds the connection and
 * gives it OnMain for marshaling, plus the HubPipe discovery and dial functions. It then publishes
 * an Automation wrapper through the add-in instance's Object property. The ribbon callbacks
 * (label, supertip, button enablement, presses) read the connection's state on demand. Each
 * Changed event asks the ribbon to invalidate, so those callbacks are queried again. Until Connect
 * runs, Connection is null and each callback falls back to a not-connected answer.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Rensaren.Driver.Core;

namespace Rensaren.Driver
{
    /// <summary>
    /// Everything the hosts share: the Ribbon read from an embedded resource, the
    /// status label and the connect/disconnect buttons.
    /// </summary>
    internal sealed class AddInShell
    {
        public const string StatusScreentip = "Ассистент Rensaren";

        private readonly Assembly _assembly;
        private readonly string _ribbonResource;
        /// <summary>
        /// Hidden control created on the thread that calls Connect; BeginInvoke on it is how work
        /// from the Hub's reader thread reaches that thread.
        /// </summary>
        private Control _ui;
        /// <summary>
        /// Null until RibbonLoaded receives an IRibbonUI; until then Invalidate does nothing.
        /// </summary>
        private IRibbonUI _ribbon;

        public AddInShell(Assembly assembly, string ribbonResource)
        {
            _assembly = assembly;
            _ribbonResource = ribbonResource;
        }

        public DriverConnection Connection { get; private set; }

        /// <summary>AssemblyInformationalVersion, or 0.0.0 when the build sets none.</summary>
        public string Version
        {
            get
            {
                AssemblyInformationalVersionAttribute info =
                    _assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                return info != null ? info.InformationalVersion : "0.0.0";
            }
        }

        public void Connect(IDriverHost host, object addInInstance)
        {
            _ui = new Control();
            _ui.CreateControl();
            Connection = new DriverConnection(host, Version, OnMain, HubPipe.Endpoints, HubPipe.Dial);
            Connection.Changed += Invalidate;
            // Late-bound set of the add-in instance's Object property, so a COM caller reading it
            // gets the Automation wrapper.
            addInInstance.GetType().InvokeMember(
                "Object", BindingFlags.SetProperty, null, addInInstance, new object[] { new Automation(Connection) });
        }

        public void Disconnect()
        {
            if (Connection != null) Connection.Disconnect();
            if (_ui != null) _ui.Dispose();   // stops a late hub callback before the pipe does
        }

        public void BeginShutdown()
        {
            // Wire down before the host's windows go, so nothing keeps talking to them.
            if (Connection != null) Connection.Disconnect();
        }

        /// <summary>
        /// The resource name must exist in the assembly: a missing one yields a null stream, and
        /// the StreamReader constructor then throws.
        /// </summary>
        public string CustomUI()
        {
            using (Stream stream = _assembly.GetManifestResourceStream(_ribbonResource))
            using (StreamReader reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        public void RibbonLoaded(object ribbon)
        {
            _ribbon = ribbon as IRibbonUI;
        }

        public string StatusLabel()
        {
            if (Connection == null)
                return Messages.StatusLabel(ConnectionState.NotConnected, false, false);
            return Messages.StatusLabel(Connection.State, Connection.RefusedForVersion, Connection.Warning != null);
        }

        public string StatusSupertip()
        {
            if (Connection == null) return "";
            return Connection.Warning ?? Connection.Message;
        }

        /// <summary>
        /// Mirrors Connect's early return: enabled in every state other than Connecting and
        /// Connected, including NotFound and Refused.
        /// </summary>
        public bool ConnectEnabled()
        {
            return Connection != null && Connection.State != ConnectionState.Connected
                                      && Connection.State != ConnectionState.Connecting;
        }

        public bool DisconnectEnabled()
        {
            return Connection != null && Connection.State == ConnectionState.Connected;
        }

        public void PressConnect() { if (Connection != null) Connection.Connect(); }
        public void PressDisconnect() { if (Connection != null) Connection.Disconnect(); }

        /// <summary>
        /// Returns false when the action cannot be queued, because Disconnect has disposed the
        /// control or BeginInvoke throws; DriverConnection then disposes a just-opened client or
        /// fails the pending request.
        /// </summary>
        private bool OnMain(Action action)
        {
            try
            {
                if (_ui.IsDisposed) return false;
                _ui.BeginInvoke(action);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Handler for Connection.Changed; a COMException from the ribbon is swallowed so it does
        /// not propagate back through SetState.
        /// </summary>
        private void Invalidate()
        {
            try
            {
                if (_ribbon != null) _ribbon.Invalidate();
            }
            catch (COMException)
            {
            }
        }
    }
}

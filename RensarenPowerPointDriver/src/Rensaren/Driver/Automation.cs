using System;
using System.Runtime.InteropServices;
using Rensaren.Driver.Core;

namespace Rensaren.Driver {
    /// <summary>
    /// Connection control for scripts. The add-in publishes this object through its instance's
    /// Object property, so a script can connect, disconnect and read the connection's state and
    /// message.
    /// </summary>
    [ComVisible(true)]
    [Guid("9D2E6C41-7A3B-4F0E-8C55-2B1F4E7A9D03")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IDriverAutomation))]
    public sealed class Automation : IDriverAutomation {
        private readonly DriverConnection _connection;

        /// <summary>
        /// Internal, so scripts cannot construct this object and only receive the one the add-in
        /// publishes.
        /// </summary>
        internal Automation(DriverConnection connection) { _connection = connection; }

        public void Connect() { _connection.Connect(); }

        public void Disconnect() { _connection.Disconnect(); }

        /// <summary>
        /// The enum name as text, for example "Connected", since a script cannot see the enum type.
        /// </summary>
        public string State { get { return _connection.State.ToString(); } }

        public string Message { get { return _connection.Message; } }
    }
}

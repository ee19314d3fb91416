using System.Runtime.InteropServices;
using Rensaren.Driver.Core;

namespace Rensaren.Driver
{
    /// <summary>
    /// What the add-in's Object property returns: connect, disconnect and the state,
    /// so a macro can drive the pane without screen-scraping it. No OpenDocuments and
    /// no Execute - the drivers' other surface never comes out through the host.
    /// </summary>
    [ComVisible(true)]
    [Guid("9D2E6C41-7A3B-4F0E-8C55-2B1F4E7A9D03")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IDriverAutomation))]
    public sealed class Automation : IDriverAutomation
    {
        private readonly DriverConnection _connection;

        /// <summary>
        /// Internal, so COM clients cannot build one; only AddInShell hands it out through the
        /// Object property.
        /// </summary>
        internal Automation(DriverConnection connection)
        {
            _connection = connection;
        }

        public void Connect() { _connection.Connect(); }
        public void Disconnect() { _connection.Disconnect(); }
        /// <summary>
        /// The enum name as text, since COM callers cannot see the managed enum.
        /// </summary>
        public string State { get { return _connection.State.ToString(); } }
        public string Message { get { return _connection.Message; } }
    }
}

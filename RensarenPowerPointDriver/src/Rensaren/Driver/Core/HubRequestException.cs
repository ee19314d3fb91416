using System;

namespace Rensaren.Driver.Core {
    /// <summary>
    /// A request the driver refuses, as the JSON-RPC error the hub receives: its code, its message
    /// and, where the code gives them, its data.
    /// </summary>
    public sealed class HubRequestException : Exception {
        public HubRequestException(double code, string message) : this(code, message, null) { }

        public HubRequestException(double code, string message, object data) : base(message) {
            Code = code;
            ErrorData = data;
        }

        public double Code { get; private set; }

        /// <summary>The error's data member; null leaves it out of the reply.</summary>
        public object ErrorData { get; private set; }
    }
}

using System;
using System.Collections.Generic;

namespace Rensaren.Driver.Core {
    // States of the driver connection lifecycle.
    public enum ConnectionState { NotConnected, Connecting, Connected, NotFound, Refused }

    // The host application a driver drives. It declares its own identity,
    // lists and reports its documents, and runs the operations asked of it.
    public interface IDriverHost {
        /// <summary>
        /// The identity is declared by the host itself, not derived by the driver.
        /// </summary>
        DriverIdentity Identity { get; }
        // Do the host's own prerequisite for connecting, if any.
        void BeforeConnect();
        /// <summary>
        /// withMetrics asks for each document's measurements as well as its listing.
        /// </summary>
        IList<TrackedDocument> OpenDocuments(bool withMetrics);
        object ActiveDocument();
        void Subscribe(Action changed);
        void Unsubscribe();
        string ModalTitle();
        /// <summary>
        /// forbidden carries names the host must refuse to run for this call.
        /// </summary>
        object Execute(string method, object document, string key,
                       IDictionary<string, object> parameters, IList<string> forbidden);
    }
}

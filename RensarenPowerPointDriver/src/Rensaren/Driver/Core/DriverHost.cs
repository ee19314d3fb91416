/*
 * Defines connection states and what a host adapter must provide to the driver: identity, a
 * pre-connect step, document listing and selection, a change-callback subscription, any blocking
 * dialog's title, and running a named method on a document.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Rensaren.Driver.Core
{
    public enum ConnectionState { NotConnected, Connecting, Connected, NotFound, Refused }

    public interface IDriverHost
    {
        DriverIdentity Identity { get; }

        void BeforeConnect();

        IList<TrackedDocument> OpenDocuments(bool withMetrics);

        object ActiveDocument();

        void Subscribe(Action changed);

        void Unsubscribe();

        string ModalTitle();

        object Execute(string method, object document, string key,
            IDictionary<string, object> parameters, IList<string> forbidden);
    }
}

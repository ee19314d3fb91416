using System.Collections.Generic;

namespace Rensaren.Driver.Core {
    /// <summary>
    /// One open document as a host reports it. Handle is whatever object the host uses for the
    /// document; the tracker only compares it by reference, so it stays an object here — the driver
    /// project, where the host model lives, is the only place that knows what it is.
    /// </summary>
    public sealed class TrackedDocument {
        public TrackedDocument(object handle, string title, string path, IDictionary<string, object> metrics) {
            Handle = handle;
            Title = title;
            Path = path;
            Metrics = metrics;
        }

        /// <summary>
        /// Compared by reference only, so two wrappers for the same document count as different
        /// documents.
        /// </summary>
        public object Handle { get; private set; }

        public string Title { get; private set; }

        public string Path { get; private set; }

        /// <summary>
        /// May be null, in which case the descriptor carries no "metrics" entry.
        /// </summary>
        public IDictionary<string, object> Metrics { get; private set; }
    }
}

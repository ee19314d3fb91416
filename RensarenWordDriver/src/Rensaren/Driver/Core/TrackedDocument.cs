/*
 * Value carrier for one open document as the host reports it, consumed by DocumentTracker.
 */
using System.Collections.Generic;

namespace Rensaren.Driver.Core
{
    /// <summary>One open document as the host reports it.</summary>
    public sealed class TrackedDocument
    {
        public TrackedDocument(object handle, string title, string path, IDictionary<string, object> metrics)
        {
            Handle = handle;
            Title = title;
            Path = path;
            Metrics = metrics;
        }

        /// <summary>
        /// Compared by reference in DocumentTracker and never placed in the announced entries; only
        /// title, path and metrics are.
        /// </summary>
        public object Handle { get; private set; }
        public string Title { get; private set; }
        public string Path { get; private set; }
        public IDictionary<string, object> Metrics { get; private set; }
    }
}

/*
 * Result of one DocumentTracker.Reconcile: descriptions of newly opened documents, keys of closed
 * ones, and an activated key only when not already announced as opened.
 */
using System.Collections.Generic;

namespace Rensaren.Driver.Core
{
    /// <summary>What changed between two looks at the open documents.</summary>
    public sealed class DocumentChanges
    {
        public DocumentChanges()
        {
            Opened = new List<IDictionary<string, object>>();
            Closed = new List<string>();
        }

        public List<IDictionary<string, object>> Opened { get; private set; }
        public List<string> Closed { get; private set; }
        public string Activated { get; set; }
    }
}

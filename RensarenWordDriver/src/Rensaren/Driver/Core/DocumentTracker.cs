/*
 * Maps host document handles, compared by reference, to string keys drawn from a counter that only
 * rises, so the Hub addresses documents without seeing their handles. Snapshot resets the mapping
 * for a new connection and returns the full announcement list. Reconcile is then called repeatedly
 * with the host's current documents and returns the difference as a DocumentChanges. Find resolves
 * a key from a Hub request back to its handle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Rensaren.Driver.Core
{
    /// <summary>
    /// The opaque keys the Hub sees, and what changed between two looks at the open
    /// documents. A document's host identity never crosses the wire, and keys are
    /// never reused within one tracker.
    /// </summary>
    public sealed class DocumentTracker
    {
        private readonly List<KeyValuePair<object, string>> _known = new List<KeyValuePair<object, string>>();
        /// <summary>
        /// Not reset by Snapshot, so this tracker never hands out a key it has already used.
        /// </summary>
        private int _nextKey = 1;
        /// <summary>
        /// Key of the last document reported as active, or null when none is known or that document
        /// was closed.
        /// </summary>
        private string _active;

        /// <summary>Starts over from the open documents; returns what the connection announces in its hello.</summary>
        public IList<IDictionary<string, object>> Snapshot(IList<TrackedDocument> open, object active)
        {
            _known.Clear();
            _active = null;
            List<IDictionary<string, object>> announced = new List<IDictionary<string, object>>();
            foreach (TrackedDocument document in open)
            {
                string key = Remember(document.Handle);
                bool activated = document.Handle == active;
                if (activated) _active = key;
                announced.Add(Describe(key, document, activated));
            }
            return announced;
        }

        /// <summary>
        /// Example: known {A→1, B→2}, active 1; the host now reports B and a new C with C active. C
        /// gets key 3 and appears in Opened with active true, and 1 goes to Closed. Activated stays
        /// null because key 3 is already in Opened.
        /// </summary>
        public DocumentChanges Reconcile(IList<TrackedDocument> open, object active)
        {
            DocumentChanges changes = new DocumentChanges();
            HashSet<string> still = new HashSet<string>(StringComparer.Ordinal);
            string activeKey = null;
            foreach (TrackedDocument document in open)
            {
                string key = KeyOf(document.Handle);
                bool activated = document.Handle == active;
                if (key == null)
                {
                    key = Remember(document.Handle);
                    changes.Opened.Add(Describe(key, document, activated));
                }
                still.Add(key);
                if (activated) activeKey = key;
            }

            // Walks backwards so RemoveAt does not shift entries not yet visited; closed keys are
            // therefore listed newest first.
            for (int i = _known.Count - 1; i >= 0; i--)
            {
                if (still.Contains(_known[i].Value)) continue;
                changes.Closed.Add(_known[i].Value);
                if (_known[i].Value == _active) _active = null;
                _known.RemoveAt(i);
            }

            // When no reported document is active, activeKey stays null and the previous active
            // key is left as it was.
            if (activeKey != null && activeKey != _active)
            {
                _active = activeKey;
                // A document already reported as opened carries its own active flag.
                if (!changes.Opened.Exists(delegate(IDictionary<string, object> entry) {
                        return (string)entry["key"] == activeKey;
                    })) changes.Activated = activeKey;
            }

            return changes;
        }

        /// <summary>The live document behind a key, for a request the Hub addressed.</summary>
        public object Find(string key)
        {
            // Linear scan; an unknown or already-closed key returns null.
            foreach (KeyValuePair<object, string> entry in _known)
            {
                if (entry.Value == key) return entry.Key;
            }
            return null;
        }

        private string KeyOf(object handle)
        {
            foreach (KeyValuePair<object, string> entry in _known)
            {
                if (entry.Key == handle) return entry.Value;
            }
            return null;
        }

        private string Remember(object handle)
        {
            string key = (_nextKey++).ToString(CultureInfo.InvariantCulture);
            _known.Add(new KeyValuePair<object, string>(handle, key));
            return key;
        }

        private static IDictionary<string, object> Describe(string key, TrackedDocument document, bool active)
        {
            Dictionary<string, object> entry = new Dictionary<string, object> {
                { "key", key }, { "title", document.Title }, { "path", document.Path }, { "active", active }
            };
            if (document.Metrics != null) entry["metrics"] = document.Metrics;
            return entry;
        }
    }
}

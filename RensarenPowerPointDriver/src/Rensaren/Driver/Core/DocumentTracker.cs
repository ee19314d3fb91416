using System;
using System.Collections.Generic;
using System.Globalization;

namespace Rensaren.Driver.Core {
    /// <summary>
    /// What changed between two reconciles. A document opened frontmost is reported as opened only,
    /// not also as activated, and either list may carry more than one entry.
    /// </summary>
    public sealed class DocumentChanges {
        public DocumentChanges() {
            Opened = new List<IDictionary<string, object>>();
            Closed = new List<string>();
        }

        /// <summary>Descriptors for hub.document_opened, already keyed and marked active if they are.</summary>
        public List<IDictionary<string, object>> Opened { get; private set; }

        /// <summary>Keys to report as closed.</summary>
        public List<string> Closed { get; private set; }

        /// <summary>The key hub.document_activated should carry, or null.</summary>
        public string Activated { get; set; }
    }

    /// <summary>
    /// The document registry and reconcile logic, shared so that every driver keys and reports
    /// documents the same way.
    ///
    /// Every document gets a fresh key from a counter, and a key is never issued twice. Handles are
    /// matched by reference, and the registry is a list of handle/key pairs rather than a dictionary
    /// keyed by the handle.
    /// </summary>
    public sealed class DocumentTracker {
        public DocumentTracker() {}

        /// <summary>
        /// A list rather than a dictionary, so a handle type's own Equals and GetHashCode are never
        /// used; lookups are linear.
        /// </summary>
        private readonly List<KeyValuePair<object, string>> _known
            = new List<KeyValuePair<object, string>>();
        /// <summary>
        /// Never reset, not even by Snapshot, so a key from an earlier session is never reused.
        /// </summary>
        private int _nextKey = 1;

        private string _active;

        /// <summary>
        /// The documents with their fresh keys, as a driver sends them in hello.documents. Starts the
        /// registry over.
        /// </summary>
        public IList<IDictionary<string, object>> Snapshot(IList<TrackedDocument> open, object active) {
            // Earlier keys are dropped, but the counter keeps going, so the first snapshot gives
            // "1","2" and the next one "3","4".
            _known.Clear();
            _active = null;
            var snapshot = new List<IDictionary<string, object>>();
            foreach (TrackedDocument document in open) {
                string key = Remember(document.Handle);
                // Reference equality; a null active handle matches nothing, so no document is
                // marked active.
                bool isActive = document.Handle == active;
                if (isActive) _active = key;
                snapshot.Add(Describe(key, document, isActive));
            }
            return snapshot;
        }

        /// <summary>Reconcile against the host's open documents and frontmost one.</summary>
        public DocumentChanges Reconcile(IList<TrackedDocument> open, object active) {
            var changes = new DocumentChanges();
            var stillOpen = new HashSet<string>(StringComparer.Ordinal);
            string activeKey = null;
            foreach (TrackedDocument document in open) {
                // Handles already known keep their keys; only unknown ones are given new keys
                // below.
                string key = KeyOf(document.Handle);
                bool isActive = document.Handle == active;
                if (key == null) {
                    key = Remember(document.Handle);
                    changes.Opened.Add(Describe(key, document, isActive));
                }
                stillOpen.Add(key);
                if (isActive) activeKey = key;
            }
            // Walks backwards so RemoveAt does not skip the entry that slides into index i.
            for (int i = _known.Count - 1; i >= 0; i--) {
                if (!stillOpen.Contains(_known[i].Value)) {
                    changes.Closed.Add(_known[i].Value);
                    // If the active document closes, the active key is forgotten, so it is
                    // reported again when it next comes to the front.
                    if (_known[i].Value == _active) _active = null;
                    _known.RemoveAt(i);
                }
            }
            // A null activeKey, meaning nothing is in front, leaves _active as it was and reports
            // nothing.
            if (activeKey != null && activeKey != _active) {
                _active = activeKey;
                // A document reported as opened already carries its active flag; it is not reported
                // as activated a second time.
                if (!changes.Opened.Exists(
                        delegate(IDictionary<string, object> entry) { return (string)entry["key"] == activeKey; }))
                    changes.Activated = activeKey;
            }
            return changes;
        }

        public object Find(string key) {
            foreach (KeyValuePair<object, string> entry in _known)
                if (entry.Value == key) return entry.Key;
            return null;
        }

        private string KeyOf(object handle) {
            foreach (KeyValuePair<object, string> entry in _known)
                if (entry.Key == handle) return entry.Value;
            return null;
        }

        private string Remember(object handle) {
            // Invariant-culture decimal keeps the key's shape the same on any machine.
            string key = _nextKey++.ToString(CultureInfo.InvariantCulture);
            _known.Add(new KeyValuePair<object, string>(handle, key));
            return key;
        }

        private static IDictionary<string, object> Describe(string key, TrackedDocument document, bool active) {
            var descriptor = new Dictionary<string, object> {
                { "key", key }, { "title", document.Title }, { "path", document.Path }, { "active", active }
            };
            // The metrics object is passed on by reference, not copied.
            if (document.Metrics != null) descriptor["metrics"] = document.Metrics;
            return descriptor;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Rensaren.Driver.Core {
    /// <summary>
    /// What an endpoint file advertises: the address, the hub version, and when the file was
    /// written. Newer files are tried first.
    /// </summary>
    public sealed class HubEndpoint {
        public HubEndpoint(string file, string address, string hubVersion, DateTime writtenAt) {
            File = file;
            Address = address;
            HubVersion = hubVersion;
            WrittenAt = writtenAt;
        }

        public string File { get; private set; }

        public string Address { get; private set; }

        public string HubVersion { get; private set; }

        public DateTime WrittenAt { get; private set; }

        /// <summary>The Windows named-pipe name, or null when the advertised address
        /// is not a Windows pipe path.</summary>
        public string PipeName {
            get {
                // The comparison ignores case, and the prefix is cut by length, so "\\.\PIPE\x"
                // gives "x".
                if (!Address.StartsWith(@"\\.\pipe\", StringComparison.OrdinalIgnoreCase)) return null;
                return Address.Substring(@"\\.\pipe\".Length);
            }
        }
    }

    /// <summary>
    /// Endpoint discovery, one place for all three drivers. The file is
    /// versioned and unauthenticated, so anything that reads it must survive it being absent,
    /// empty, malformed, or pointing at a protocol it does not speak.
    /// </summary>
    public static class EndpointDiscovery {
        /// <summary>The one hub protocol revision this driver speaks.</summary>
        public const int Protocol = 1;

        /// <summary>
        /// Every well-known location a hub's advert can sit at, in the user's application data.
        /// </summary>
        public static IList<string> Candidates(string appData) {
            // Both locations are always returned; FindAll skips whichever one does not exist.
            return new[] {
                Path.Combine(appData, "Rensaren", "hub", "endpoint.json"),
                Path.Combine(appData, "@rensaren", "desktop", "hub", "endpoint.json") };
        }

        /// <summary>
        /// Every candidate that currently parses with a supported protocol, newest first.
        /// A file that cannot be read or parsed is skipped, not fatal.
        /// </summary>
        public static IList<HubEndpoint> FindAll(string appData) {
            var found = new List<HubEndpoint>();
            foreach (string file in Candidates(appData)) {
                string text;
                DateTime written;
                try {
                    // Exists and then read leaves a gap; a file deleted in between shows up as an
                    // IOException below, which is also skipped.
                    if (!File.Exists(file)) continue;
                    text = File.ReadAllText(file);
                    // UTC, so the newest-first order does not shift across a time-zone or
                    // daylight-saving change.
                    written = File.GetLastWriteTimeUtc(file);
                } catch (IOException) {
                    continue;
                } catch (UnauthorizedAccessException) {
                    continue;
                }
                HubEndpoint endpoint = Parse(file, text, written);
                if (endpoint != null) found.Add(endpoint);
            }
            // If two files carry the same time, OrderByDescending is stable, so Candidates order
            // decides.
            return found.OrderByDescending(endpoint => endpoint.WrittenAt).ToList();
        }

        /// <summary>
        /// Open the endpoints in order, skipping those that are not named pipes or do not open. The
        /// first accepted one wins; when none is accepted, the first one that opened is returned, and
        /// every other opened one is discarded.
        /// </summary>
        public static T FirstLive<T>(
            IEnumerable<HubEndpoint> endpoints, Func<HubEndpoint, T> open,
            Func<T, bool> accepted, Action<T> discard) where T : class {
            T held = null;
            foreach (HubEndpoint endpoint in endpoints) {
                // Addresses that are not Windows pipes are skipped before any dial.
                if (endpoint.PipeName == null) continue;
                T opened = open(endpoint);
                if (opened == null) continue;
                if (accepted(opened)) {
                    if (held != null) discard(held);
                    return opened;
                }
                // Only the first refusal is kept; its outcome is what gets reported when nothing
                // is accepted.
                if (held == null) held = opened;
                else discard(opened);
            }
            return held;
        }

        /// <summary>
        /// Interpretation lives here rather than at the read so every reader agrees over one file:
        /// another protocol, a missing address, and garbage all give null.
        /// </summary>
        public static HubEndpoint Parse(string file, string text, DateTime writtenAt = default(DateTime)) {
            IDictionary<string, object> document;
            try {
                // Valid JSON that is not an object, such as an array, gives null here, and so no
                // endpoint.
                document = Json.Parse(text) as IDictionary<string, object>;
            } catch (FormatException) {
                return null;
            }
            if (document == null) return null;
            object protocol;
            // JSON numbers parse as double, so a protocol written as a string or as 2 is rejected.
            if (!document.TryGetValue("protocol", out protocol) || !(protocol is double)
                || (double)protocol != Protocol) return null;
            object address;
            if (!document.TryGetValue("address", out address) || !(address is string)) return null;
            object hubVersion;
            // An optional field; a value that is missing or not a string becomes a null
            // HubVersion.
            document.TryGetValue("hubVersion", out hubVersion);
            return new HubEndpoint(file, (string)address, hubVersion as string, writtenAt);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Rensaren.Driver.Core
{
    /// <summary>The Hub's endpoint file: where it listens, by discovery not default.</summary>
    public sealed class HubEndpoint
    {
        public HubEndpoint(string file, string address, string hubVersion, DateTime writtenAt)
        {
            File = file;
            Address = address;
            HubVersion = hubVersion;
            WrittenAt = writtenAt;
        }

        public string File { get; private set; }
        public string Address { get; private set; }
        public string HubVersion { get; private set; }
        public DateTime WrittenAt { get; private set; }

        /// <summary>The pipe's name, or null when the address is not one this build dials.</summary>
        public string PipeName
        {
            // Only local pipes of the form \\.\pipe\name are dialled; other addresses give null
            // and are skipped.
            get
            {
                const string Pipes = @"\\.\pipe\";
                if (!Address.StartsWith(Pipes, StringComparison.OrdinalIgnoreCase)) return null;
                return Address.Substring(Pipes.Length);
            }
        }
    }

    public static class EndpointDiscovery
    {
        public const int Protocol = 1;

        /// <summary>Where a Hub writes its endpoint, from the user's AppData root.</summary>
        public static IList<string> Candidates(string appData)
        {
            // Two locations are checked; FindAll orders them by write time, not by this order.
            return new[] {
                Path.Combine(appData, "Rensaren", "hub", "endpoint.json"),
                Path.Combine(appData, "@rensaren", "desktop", "hub", "endpoint.json"),
            };
        }

        /// <summary>
        /// Every readable endpoint, newest first. Whether a Hub is listening on the
        /// recorded pipe is the actual proof - callers dial them in this order until
        /// one answers.
        /// </summary>
        public static IList<HubEndpoint> FindAll(string appData)
        {
            List<HubEndpoint> endpoints = new List<HubEndpoint>();
            foreach (string candidate in Candidates(appData))
            {
                string text;
                DateTime writtenAt;
                try
                {
                    // A missing file is skipped quietly; only IO and access errors are caught
                    // below.
                    if (!File.Exists(candidate)) continue;
                    text = File.ReadAllText(candidate);
                    writtenAt = File.GetLastWriteTimeUtc(candidate);
                }
                catch (IOException)
                {
                    continue;
                }
                catch (UnauthorizedAccessException)
                {
                    continue;   // unreadable - skip this candidate, not the probe
                }
                // An unparseable file is skipped rather than stopping the search.
                HubEndpoint endpoint = Parse(candidate, text, writtenAt);
                if (endpoint != null) endpoints.Add(endpoint);
            }
            // Newest first, so a Hub that wrote its endpoint most recently is dialled before a
            // stale one.
            return endpoints.OrderByDescending(delegate(HubEndpoint endpoint) { return endpoint.WrittenAt; }).ToList();
        }

        /// <summary>
        /// The first endpoint that accepts, in the given order. Transport failures
        /// fall through to the next; the first refusal is returned only when none accepts.
        /// </summary>
        public static T FirstLive<T>(IEnumerable<HubEndpoint> endpoints, Func<HubEndpoint, T> open,
                                     Func<T, bool> accepted, Action<T> discard) where T : class
        {
            // Keeps only the first refusal; later refusals are discarded at once so no client
            // leaks.
            T firstRefusal = null;
            foreach (HubEndpoint endpoint in endpoints)
            {
                if (endpoint.PipeName == null) continue;
                T outcome = open(endpoint);
                if (outcome == null) continue;
                if (accepted(outcome))
                {
                    // The held refusal is released once an endpoint accepts.
                    if (firstRefusal != null) discard(firstRefusal);
                    return outcome;
                }
                if (firstRefusal == null) firstRefusal = outcome;
                else discard(outcome);
            }
            return firstRefusal;
        }

        /// <summary>Pure parse, so tests pass text. Requires protocol 1 and an address.</summary>
        public static HubEndpoint Parse(string file, string text, DateTime writtenAt = default(DateTime))
        {
            IDictionary<string, object> json;
            try
            {
                // Json.Parse returns numbers as double, hence the double check for the protocol
                // below.
                json = Json.Parse(text) as IDictionary<string, object>;
            }
            catch (FormatException)
            {
                return null;
            }
            if (json == null) return null;
            object protocol;
            // Any protocol other than 1, or a missing or non-numeric one, rejects the file.
            if (!json.TryGetValue("protocol", out protocol) || !(protocol is double) || (double)protocol != Protocol)
                return null;
            object address;
            if (!json.TryGetValue("address", out address) || !(address is string)) return null;
            object version;
            // hubVersion is optional and becomes null when missing or not a string.
            json.TryGetValue("hubVersion", out version);
            return new HubEndpoint(file, (string)address, version as string, writtenAt);
        }
    }
}

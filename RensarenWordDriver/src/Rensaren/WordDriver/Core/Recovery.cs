using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Rensaren.Driver.Core;

namespace Rensaren.WordDriver.Core
{
    /// <summary>
    /// One marker left behind: which process owned the work, which document it
    /// was on and the settings that were standing before it.
    /// </summary>
    public sealed class MarkerFile
    {
        /// <summary>
        /// Where it is.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Who owned the work when it began.
        /// </summary>
        public int ProcessId { get; set; }

        /// <summary>
        /// The document the settings were recorded under.
        /// </summary>
        public string Document { get; set; }

        /// <summary>
        /// The choices that were standing.
        /// </summary>
        public IDictionary<string, object> Settings { get; set; }

        /// <summary>
        /// When the work began, in universal time, where the marker says so.
        /// </summary>
        public Nullable<DateTime> StartedAt { get; set; }
    }

    /// <summary>
    /// One setting to be restored.
    /// </summary>
    public sealed class RecoveryStep
    {
        /// <summary>
        /// The setting that would be restored.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Its recorded value.
        /// </summary>
        public object Value { get; set; }
    }

    /// <summary>
    /// What a recovery would put back now, and what has to wait because its
    /// current value cannot be read yet.
    /// </summary>
    public sealed class RecoveryPlan
    {
        /// <summary>
        /// What is restored now, in order.
        /// </summary>
        public List<RecoveryStep> Steps { get; private set; }

        /// <summary>
        /// What is left pending, by name.
        /// </summary>
        public Dictionary<string, object> Pending { get; private set; }

        public RecoveryPlan()
        {
            Steps = new List<RecoveryStep>();
            Pending = new Dictionary<string, object>();
        }
    }

    /// <summary>
    /// Finding the markers of works that died and planning to put back the
    /// settings they recorded. Only a setting that still holds the value the
    /// work forced on it is restored; one the user has changed since is left
    /// alone. The per-document setting is only restored while a document is
    /// open and can be identified.
    /// </summary>
    public static class Recovery
    {
        /// <summary>
        /// The settings restored first, in this order; the rest follow in
        /// ordinal order of their names.
        /// </summary>
        private static readonly string[] VisibleFirst =
        {
            "useLocalUserInfo",
            "userInitials",
            "userName",
            "screenUpdating"
        };

        private const string MarkerPattern = "bracket-*.json";

        /// <summary>
        /// The setting that belongs to a document rather than to the
        /// application.
        /// </summary>
        private const string PerDocument = "trackRevisions";

        /// <summary>
        /// The readable markers in a directory whose owner is not a running
        /// process other than the current one.
        /// </summary>
        public static List<MarkerFile> Orphans(
            string directory, int currentProcess, Func<int, bool> running)
        {
            List<MarkerFile> orphans = new List<MarkerFile>();
            if (!Directory.Exists(directory))
                return orphans;

            foreach (string path in Directory.GetFiles(directory, MarkerPattern))
            {
                MarkerFile marker = Read(path);
                if (marker == null)
                    continue;

                bool alive;
                try
                {
                    // The current process never counts as alive, so its own leftover markers are
                    // orphans too.
                    alive = marker.ProcessId != currentProcess && running(marker.ProcessId);
                }
                catch (Exception)
                {
                    // An owner that cannot be checked is taken to be gone.
                    alive = false;
                }
                if (!alive)
                    orphans.Add(marker);
            }

            return orphans;
        }

        /// <summary>
        /// A marker's own record, or nothing where it cannot be read or lacks
        /// the process or the settings.
        /// </summary>
        public static MarkerFile Read(string path)
        {
            try
            {
                IDictionary<string, object> map = Json.Parse(File.ReadAllText(path))
                    as IDictionary<string, object>;
                if (map == null)
                    return null;

                object pid;
                map.TryGetValue("pid", out pid);
                object document;
                map.TryGetValue("document", out document);
                object choices;
                map.TryGetValue("settings", out choices);

                IDictionary<string, object> settings = choices as IDictionary<string, object>;
                // The process id has to parse as a number and the settings as an object, or the
                // marker is skipped.
                if (!(pid is double) || settings == null)
                    return null;

                object startedText;
                map.TryGetValue("startedAt", out startedText);
                DateTime parsed;
                // A missing or unparsable start time leaves StartedAt null rather than failing the
                // read.
                Nullable<DateTime> startedAt = startedText is string
                    && DateTime.TryParse((string)startedText, CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out parsed)
                        ? parsed.ToUniversalTime()
                        : default(Nullable<DateTime>);

                return new MarkerFile
                {
                    Path = path,
                    ProcessId = (int)(double)pid,
                    Document = document as string,
                    Settings = settings,
                    StartedAt = startedAt
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Whether a document name can identify a document: an absolute local
        /// path or a network one, nothing relative.
        /// </summary>
        public static bool Identifies(string document)
        {
            if (string.IsNullOrEmpty(document))
                return false;

            // Only a drive letter with colon and slash, as in C:\, or a leading double backslash
            // counts; a relative or bare drive name does not.
            return (document.Length > 2 && char.IsLetter(document[0]) && document[1] == ':'
                && (document[2] == '\\' || document[2] == '/'))
                || document.StartsWith("\\\\", StringComparison.Ordinal);
        }

        /// <summary>
        /// What putting a marker's settings back would do. A setting is restored
        /// where its current value is still the one the work forced on it, and
        /// left pending where its current value is not known. The per-document
        /// setting is only considered while a document is open and identified.
        /// A setting without a forced value is left alone.
        /// </summary>
        public static RecoveryPlan Plan(
            IDictionary<string, object> settings, IDictionary<string, object> current,
            IDictionary<string, object> forced, bool documentOpen, bool documentIdentified)
        {
            RecoveryPlan plan = new RecoveryPlan();

            // The visible settings go first, in their fixed order, and the rest
            // in ordinal order.
            List<string> order = new List<string>(settings.Keys);
            order.Sort(StringComparer.Ordinal);

            List<string> names = new List<string>();
            foreach (string name in VisibleFirst)
            {
                // Visible settings are taken only where the marker has them, in the fixed order
                // and not sorted.
                if (settings.ContainsKey(name))
                    names.Add(name);
            }
            foreach (string name in order)
            {
                // Settings already placed first are skipped so none is planned twice.
                if (Array.IndexOf(VisibleFirst, name) < 0)
                    names.Add(name);
            }

            foreach (string name in names)
            {
                object value = settings[name];
                if (value == null)
                    continue;

                // The per-document setting is skipped unless a document is open and its name
                // identifies it.
                if (name == PerDocument && (!documentIdentified || documentOpen != true))
                    continue;

                object wanted;
                if (!forced.TryGetValue(name, out wanted))
                    continue;

                object now;
                // A setting whose current value is unknown goes to Pending; a known value that
                // differs from the forced one is dropped.
                if (!current.TryGetValue(name, out now))
                    plan.Pending[name] = value;
                else if (object.Equals(now, wanted))
                    plan.Steps.Add(new RecoveryStep { Name = name, Value = value });
            }

            return plan;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Rensaren.Driver.Core;

namespace Rensaren.WordDriver.Core
{
    /// <summary>
    /// The look of a run that the fitting has to keep: the font name and size
    /// and the language of its proofing.
    /// </summary>
    public sealed class TextLook
    {
        public TextLook(string font, float size, int language)
        {
            Font = font;
            Size = size;
            Language = language;
        }

        public string Font { get; private set; }
        public float Size { get; private set; }
        public int Language { get; private set; }
    }

    /// <summary>
    /// What making the written text fit its surroundings must rewrite.
    /// </summary>
    public sealed class FitPlan
    {
        /// <summary>
        /// Whether fitting is done at all, which it is not where only tracked
        /// changes may be made.
        /// </summary>
        public bool Fit { get; set; }

        /// <summary>
        /// Whether the font name has to be pinned.
        /// </summary>
        public bool Font { get; set; }

        /// <summary>
        /// Whether the size has to be.
        /// </summary>
        public bool Size { get; set; }

        /// <summary>
        /// Whether the proofing language has to be.
        /// </summary>
        public bool Language { get; set; }

        /// <summary>
        /// Whether anything of them is written at all.
        /// </summary>
        public bool Sets
        {
            get { return Font || Size || Language; }
        }
    }

    public static class Fitting
    {
        /// <summary>
        /// Whether the run's character formatting may be reset, which it may not
        /// where only tracked changes may be made.
        /// </summary>
        public static bool ResetsCharacters(bool onlyTrackedChanges)
        {
            // The reset is forbidden in the same case in which Plan returns no fitting.
            return !onlyTrackedChanges;
        }

        /// <summary>
        /// The fitting that what the run was written with asks for.
        /// </summary>
        public static FitPlan Plan(TextLook written, TextLook wanted, bool onlyTrackedChanges)
        {
            // With only tracked changes allowed nothing is fitted, and the empty plan has Fit and
            // Sets both false.
            if (onlyTrackedChanges)
                return new FitPlan();

            return new FitPlan
            {
                Fit = true,
                Font = written.Font != wanted.Font,
                Size = written.Size != wanted.Size,
                Language = written.Language != wanted.Language,
            };
        }
    }

    /// <summary>
    /// What the paragraph a title is read from is like.
    /// </summary>
    public sealed class TitleLook
    {
        /// <summary>
        /// What is read from a paragraph: its style, its alignment, and its
        /// outline level.
        /// </summary>
        public TitleLook(string style, int alignment, int outlineLevel)
        {
            Style = style;
            Alignment = alignment;
            OutlineLevel = outlineLevel;
        }

        public string Style { get; private set; }
        public int Alignment { get; private set; }
        public int OutlineLevel { get; private set; }

        public bool Same(TitleLook other)
        {
            // A null other is never the same; styles compare by ordinal string equality.
            return other != null && Style == other.Style
                && Alignment == other.Alignment
                && OutlineLevel == other.OutlineLevel;
        }
    }

    /// <summary>
    /// Putting back a setting the work overwrote.
    /// </summary>
    public static class Restore
    {
        /// <summary>
        /// Whether the setting must be written back: where it cannot be read,
        /// or where it no longer holds its original value.
        /// </summary>
        public static bool Needed(bool readable, object current, object original)
        {
            // A setting that cannot be read is always written back, since its value cannot be
            // shown to be intact.
            return !readable || !object.Equals(current, original);
        }
    }

    /// <summary>
    /// What putting a title's face on the last paragraph of the document
    /// means.
    /// </summary>
    public static class LastParagraph
    {
        /// <summary>
        /// What is done: text that is not title-like goes after the text, and
        /// a title starts a paragraph of its own only at the end of the
        /// document and where untracked changes may be made.
        /// </summary>
        public static LastParagraphWay Decide(bool titleLike, bool endOfDocument,
            bool onlyTrackedChanges)
        {
            if (!titleLike)
                return LastParagraphWay.AfterText;
            // A title-like text is refused both away from the end and where only tracked changes
            // are allowed; a new paragraph needs both conditions met.
            if (!endOfDocument || onlyTrackedChanges)
                return LastParagraphWay.Refuse;
            return LastParagraphWay.NewParagraph;
        }
    }

    /// <summary>
    /// Whether the new paragraph should be set back to Normal: where the
    /// neighbour is listed, nothing is numbered, and the next paragraph would
    /// take the neighbour's own style or a list style.
    /// </summary>
    public static class NewParagraphStyle
    {
        public static bool Normal(bool neighbourListed, bool numbered,
            bool nextIsOwnStyle, bool nextIsListStyle)
        {
            // Reset happens only where the next paragraph would take on a list look from a listed
            // neighbour with no numbering of its own.
            return neighbourListed && !numbered &&
                (nextIsOwnStyle || nextIsListStyle);
        }
    }

    /// <summary>
    /// Writing down and removing the record that a work is running on a
    /// document under changed settings, so that the settings can be put back
    /// after a work that died. LeftoverMarker and the paths in Recovery are
    /// its readers.
    /// </summary>
    public static class BracketMarker
    {
        private static string PathOf(string directory, int processId)
        {
            return Path.Combine(directory,
                "bracket-" + processId.ToString(CultureInfo.InvariantCulture) + ".json");
        }

        /// <summary>
        /// Writes the marker of a process, starting now.
        /// </summary>
        public static string Write(
            string directory, int processId, string document, IDictionary<string, object> settings)
        {
            // Markers written here carry the process id alone in the name, so a later Write by the
            // same process replaces the earlier one.
            return WriteAt(PathOf(directory, processId), processId, document, settings, DateTime.UtcNow);
        }

        /// <summary>
        /// Writes a marker of a process under a name of its own, with the time
        /// the work began.
        /// </summary>
        public static string WritePending(
            string directory, int processId, string document, IDictionary<string, object> settings,
            DateTime startedAt)
        {
            // A random suffix keeps each pending marker distinct, so one never overwrites the
            // plain marker or another pending one.
            string name = "bracket-" + processId.ToString(CultureInfo.InvariantCulture)
                + "-pending-" + Guid.NewGuid().ToString("N") + ".json";
            return WriteAt(Path.Combine(directory, name), processId, document, settings, startedAt);
        }

        private static string WriteAt(
            string path, int processId, string document, IDictionary<string, object> settings,
            DateTime startedAt)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The text goes to a temporary file first so the marker is replaced whole and a reader
            // never finds half a file.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            string json = Json.Write(new Dictionary<string, object>
            {
                { "inProgress", true },
                { "pid", (double)processId },
                { "startedAt", startedAt.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) },
                { "document", document },
                { "settings", settings },
            });
            try
            {
                File.WriteAllText(temporary, json, new UTF8Encoding(false));
                if (File.Exists(path))
                    File.Replace(temporary, path, null);
                else
                    File.Move(temporary, path);
            }
            finally
            {
                // Removes the temporary file where writing or replacing threw before it was moved.
                if (File.Exists(temporary))
                    File.Delete(temporary);
            }
            return path;
        }

        /// <summary>
        /// The marker a process left behind, or nothing where there is none or
        /// it cannot be read.
        /// </summary>
        public static LeftoverMarker Leftover(string directory, int processId)
        {
            string path = PathOf(directory, processId);
            if (!File.Exists(path))
                return null;

            try
            {
                IDictionary<string, object> map = Json.Parse(File.ReadAllText(path))
                    as IDictionary<string, object>;
                if (map == null)
                    return null;

                object choices;
                map.TryGetValue("settings", out choices);
                object document;
                map.TryGetValue("document", out document);

                IDictionary<string, object> settings = choices as IDictionary<string, object>;
                // A marker whose settings are not an object counts as no marker; a missing
                // document leaves Document null.
                return settings == null ? null : new LeftoverMarker(document as string, settings);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// Removes a marker, where there is one.
        /// </summary>
        public static void Remove(string path)
        {
            if (path != null && File.Exists(path))
                File.Delete(path);
        }
    }

    /// <summary>
    /// A marker found left behind by this process, and what it says about the
    /// settings it recorded.
    /// </summary>
    public sealed class LeftoverMarker
    {
        public LeftoverMarker(
            string document, System.Collections.Generic.IDictionary<string, object> settings)
        {
            Document = document;
            Settings = settings;
        }

        /// <summary>
        /// The document the settings belonged to.
        /// </summary>
        public string Document { get; private set; }

        /// <summary>
        /// The settings that were at work.
        /// </summary>
        public System.Collections.Generic.IDictionary<string, object> Settings { get; private set; }

        /// <summary>
        /// What a setting should be becoming. Only a setting that still holds
        /// what the work forced on it is given its recorded value back; anything
        /// else has since been changed and is left alone. For a per-document
        /// setting only the document the marker belonged to counts.
        /// </summary>
        public object Original(string name, object current, object forced, bool perDocument, string document)
        {
            object value;
            // Nothing is restored unless the setting still holds what the work forced on it, and a
            // recorded null is never restored.
            if (!object.Equals(current, forced) || !Settings.TryGetValue(name, out value) || value == null)
                return current;

            // The document names must match exactly and case counts, so another spelling of the
            // same path is left alone.
            if (perDocument && !string.Equals(Document, document, StringComparison.Ordinal))
                return current;

            return value;
        }
    }
}

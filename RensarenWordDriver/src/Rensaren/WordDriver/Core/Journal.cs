using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Rensaren.WordDriver.Core
{
    /// <summary>
    /// Appending lines to the driver's own log, which starts over once it has
    /// grown past a megabyte.
    /// </summary>
    public static class Journal
    {
        private const string FileName = "driver.log";
        private const long MaxBytes = 1048576L;

        public static void Write(string directory, string line)
        {
            try
            {
                Directory.CreateDirectory(directory);
                string path = Path.Combine(directory, FileName);
                // Past one mebibyte the whole log is deleted before this line is appended, so the
                // newest line starts the new file.
                if (File.Exists(path) && new FileInfo(path).Length > MaxBytes)
                    File.Delete(path);
                File.AppendAllText(path,
                    DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + " " + line + Environment.NewLine,
                    new UTF8Encoding(false));
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// What a change of character and paragraph formatting is asked to make:
    /// a value with nothing in it decides nothing, which is how a paragraph may
    /// be directed on its own without also directing the text and the other
    /// way the same.
    /// </summary>
    public sealed class FormatRequest
    {
        /// <summary>
        /// The WdBuiltinStyle the caller gave by name, which only the calls that
        /// carry a paragraph may give.
        /// </summary>
        public Nullable<int> Style { get; set; }

        /// <summary>
        /// The paragraph's text alignment, as in Paragraph.Alignment.
        /// </summary>
        public Nullable<int> Alignment { get; set; }

        /// <summary>
        /// The indentation of the paragraph's first line, in points.
        /// </summary>
        public Nullable<float> FirstLineIndentPoints { get; set; }

        /// <summary>
        /// The indentation of the paragraph, in points.
        /// </summary>
        public Nullable<float> LeftIndentPoints { get; set; }

        /// <summary>
        /// The space kept above the paragraph, in points.
        /// </summary>
        public Nullable<float> SpaceBefore { get; set; }

        /// <summary>
        /// The space kept below the paragraph, in points.
        /// </summary>
        public Nullable<float> SpaceAfter { get; set; }

        /// <summary>
        /// The lines' spacing as a multiple of one line.
        /// </summary>
        public Nullable<double> LineSpacing { get; set; }

        /// <summary>
        /// Whether the text is set in bold.
        /// </summary>
        public Nullable<bool> Bold { get; set; }

        /// <summary>
        /// Whether the text is set in italics.
        /// </summary>
        public Nullable<bool> Italic { get; set; }

        /// <summary>
        /// Whether the text is underlined.
        /// </summary>
        public Nullable<bool> Underline { get; set; }

        /// <summary>
        /// Whether any of the paragraph's own properties is given, which decides
        /// whether a paragraph is to be touched at all.
        /// </summary>
        public bool HasParagraph
        {
            get
            {
                return Style.HasValue || Alignment.HasValue || FirstLineIndentPoints.HasValue
                    || LeftIndentPoints.HasValue || SpaceBefore.HasValue || SpaceAfter.HasValue
                    || LineSpacing.HasValue;
            }
        }

        /// <summary>
        /// Whether the text's own properties are, which decide whether it is to
        /// be touched at all.
        /// </summary>
        public bool HasText
        {
            get { return Bold.HasValue || Italic.HasValue || Underline.HasValue; }
        }

        private static readonly System.Collections.Generic.Dictionary<string, int> Styles =
            new System.Collections.Generic.Dictionary<string, int>
            {
                { "normal", -1 }, { "heading1", -2 },
                { "heading2", -3 }, { "heading3", -4 },
                { "title", -63 }, { "bulletList", -49 },
                { "numberedList", -50 }, { "quote", -181 },
            };

        private static readonly System.Collections.Generic.Dictionary<string, int> Alignments =
            new System.Collections.Generic.Dictionary<string, int>
            {
                { "left", 0 }, { "center", 1 },
                { "right", 2 }, { "justify", 3 },
            };

        /// <summary>
        /// What the caller passed on a change of formatting, checked and
        /// converted to this driver's own units: centimetres to points, and
        /// style and alignment names to their numbers. <paramref name="paragraph"/>
        /// and <paramref name="text"/> say which of the two kinds of formatting
        /// the call may direct. A value with nothing in it is absent; a value
        /// that is there has to be valid and belong to a call that may direct
        /// it, and what is rejected is the caller's to name.
        /// </summary>
        public static FormatRequest Parse(
            System.Collections.Generic.IDictionary<string, object> fields,
            bool paragraph, bool text, Func<string, Exception> invalid)
        {
            FormatRequest request = new FormatRequest();

            object style = Get(fields, "style");
            object alignment = Get(fields, "alignment");

            int named;
            if (style != null)
            {
                // A style is refused where the call carries no paragraph, where it is not a string
                // or where the name is unknown; names are matched with case.
                if (!paragraph || !(style is string)
                    || !Styles.TryGetValue((string)style, out named))
                {
                    throw invalid("style is not one the assistant sets");
                }
                request.Style = named;
            }

            if (alignment != null)
            {
                if (!paragraph || !(alignment is string)
                    || !Alignments.TryGetValue((string)alignment, out named))
                {
                    throw invalid("alignment is left, center, right or justify");
                }
                request.Alignment = named;
            }

            // A centimetre is 28.346456692913385 points.
            const double PointsPerCentimetre = 28.346456692913385;
            // First-line indent is allowed up to 5 cm and left indent up to 10 cm, and both go no
            // lower than zero.
            request.FirstLineIndentPoints = Centimetres(fields, "firstLineIndent", 5, paragraph, invalid);
            request.LeftIndentPoints = Centimetres(fields, "leftIndent", 10, paragraph, invalid);
            // Space before and after are taken as given, from 0 to 100, with no conversion.
            request.SpaceBefore = (float?)Number(fields, "spaceBefore", 0, 100, paragraph, invalid);
            request.SpaceAfter = (float?)Number(fields, "spaceAfter", 0, 100, paragraph, invalid);
            request.LineSpacing = Number(fields, "lineSpacing", 1, 3, paragraph, invalid);
            request.Bold = Flag(fields, "bold", text, invalid);
            request.Italic = Flag(fields, "italic", text, invalid);
            request.Underline = Flag(fields, "underline", text, invalid);
            return request;

            Nullable<float> Centimetres(
                System.Collections.Generic.IDictionary<string, object> map, string name,
                double max, bool allowed, Func<string, Exception> reject)
            {
                Nullable<double> value = Number(map, name, 0, max, allowed, reject);
                return value.HasValue
                    ? (float?)(value.Value * PointsPerCentimetre) : default(Nullable<float>);
            }

            Nullable<double> Number(
                System.Collections.Generic.IDictionary<string, object> map, string name,
                double low, double high, bool allowed, Func<string, Exception> reject)
            {
                object value = Get(map, name);
                if (value == null)
                    return default(Nullable<double>);
                // Only a double is accepted, so whole numbers have to arrive as doubles; NaN is
                // refused explicitly because it fails every comparison.
                if (!allowed || !(value is double) || double.IsNaN((double)value)
                    || (double)value < low || (double)value > high)
                {
                    throw reject(name + " is out of range");
                }
                return (double)value;
            }

            Nullable<bool> Flag(
                System.Collections.Generic.IDictionary<string, object> map, string name,
                bool allowed, Func<string, Exception> reject)
            {
                object value = Get(map, name);
                if (value == null)
                    return default(Nullable<bool>);
                if (!allowed || !(value is bool))
                    throw reject(name + " is true or false");
                return (bool)value;
            }

            object Get(System.Collections.Generic.IDictionary<string, object> map, string key)
            {
                object found;
                // A null map reads as empty, so every value is absent and the request asks for
                // nothing.
                return map != null && map.TryGetValue(key, out found) ? found : null;
            }
        }
    }

    /// <summary>
    /// The line spacing rule and value a requested multiple of one line is
    /// written with.
    /// </summary>
    public struct LineSpacing
    {
        /// <summary>
        /// The single-line rule.
        /// </summary>
        public const int Single = 0;

        /// <summary>
        /// The one-and-a-half-lines rule.
        /// </summary>
        public const int OneAndAHalf = 1;

        /// <summary>
        /// The double-spacing rule.
        /// </summary>
        public const int Double = 2;

        /// <summary>
        /// The multiple rule, used for every other spacing.
        /// </summary>
        public const int Multiple = 5;

        private const float SinglePoints = 12f;

        /// <summary>
        /// The rule a requested multiple is written with, together with the
        /// value in points that goes with it: one of the three named rules where
        /// the request is exactly one, one and a half or two, and the multiple
        /// rule otherwise.
        /// </summary>
        public static LineSpacing Of(double multiple)
        {
            // Points are 12 times the multiple, so 1.5 becomes 18 and 1.15 about 13.8.
            float points = (float)(multiple * SinglePoints);
            // The exact comparison keeps 1, 1.5 and 2 on their named rules; any other value, 1.2
            // for example, takes the multiple rule.
            if (multiple == 1)
                return new LineSpacing { Rule = Single, Points = points };
            if (multiple == 1.5)
                return new LineSpacing { Rule = OneAndAHalf, Points = points };
            if (multiple == 2)
                return new LineSpacing { Rule = Double, Points = points };
            return new LineSpacing { Rule = Multiple, Points = points };
        }

        /// <summary>
        /// The rule Word writes for it.
        /// </summary>
        public int Rule { get; private set; }

        /// <summary>
        /// The value that goes with the rule, in points.
        /// </summary>
        public float Points { get; private set; }
    }

    /// <summary>
    /// Reading a paragraph's own declared properties as numbers, where the
    /// indentations and spacings are points.
    /// </summary>
    public sealed class ParagraphState
    {
        /// <summary>
        /// The alignment the paragraph declares.
        /// </summary>
        public int Alignment { get; set; }

        /// <summary>
        /// The indentation of the first line.
        /// </summary>
        public float FirstLineIndent { get; set; }

        /// <summary>
        /// The indentation of the paragraph.
        /// </summary>
        public float LeftIndent { get; set; }

        /// <summary>
        /// The space kept above.
        /// </summary>
        public float SpaceBefore { get; set; }

        /// <summary>
        /// The space kept below.
        /// </summary>
        public float SpaceAfter { get; set; }

        /// <summary>
        /// The lines' rule, as Paragraph.LineSpacingRule reports it.
        /// </summary>
        public int LineSpacingRule { get; set; }

        /// <summary>
        /// The lines' value.
        /// </summary>
        public float LineSpacing { get; set; }
    }

    /// <summary>
    /// Reading a run's own character properties.
    /// </summary>
    public sealed class TextState
    {
        /// <summary>
        /// What a property reports where it is on.
        /// </summary>
        public const int On = -1;

        /// <summary>
        /// What a property reports where the run mixes values.
        /// </summary>
        public const int Mixed = 9999999;

        /// <summary>
        /// Whether the run is bold.
        /// </summary>
        public int Bold { get; set; }

        /// <summary>
        /// Whether it is italic.
        /// </summary>
        public int Italic { get; set; }

        /// <summary>
        /// Its underline style, where zero is none.
        /// </summary>
        public int Underline { get; set; }
    }

    /// <summary>
    /// Which of the paragraph formatting actions a request asks for, each
    /// written on its own.
    /// </summary>
    public sealed class ParagraphPlan
    {
        /// <summary>
        /// Writing the alignment.
        /// </summary>
        public bool Alignment { get; set; }

        /// <summary>
        /// Writing the first-line indent.
        /// </summary>
        public bool FirstLineIndent { get; set; }

        /// <summary>
        /// Writing the indent.
        /// </summary>
        public bool LeftIndent { get; set; }

        /// <summary>
        /// Writing the space above.
        /// </summary>
        public bool SpaceBefore { get; set; }

        /// <summary>
        /// Writing the space below.
        /// </summary>
        public bool SpaceAfter { get; set; }

        /// <summary>
        /// Writing the rule and the value together.
        /// </summary>
        public bool LineSpacing { get; set; }

        /// <summary>
        /// Whether anything is asked of the paragraph at all.
        /// </summary>
        public bool Any
        {
            get
            {
                return Alignment || FirstLineIndent || LeftIndent || SpaceBefore || SpaceAfter || LineSpacing;
            }
        }
    }

    /// <summary>
    /// Which of the character formatting actions a set of requests asks for.
    /// </summary>
    public sealed class TextPlan
    {
        /// <summary>
        /// Setting or clearing the bold.
        /// </summary>
        public bool Bold { get; set; }

        /// <summary>
        /// Setting or clearing the italics.
        /// </summary>
        public bool Italic { get; set; }

        /// <summary>
        /// Setting or clearing the underline: an underline reads back as its
        /// own style, so this is matched against whether the text is underlined
        /// at all rather than against any particular one.
        /// </summary>
        public bool Underline { get; set; }

        /// <summary>
        /// Whether anything is asked of the text at all.
        /// </summary>
        public bool Any
        {
            get { return Bold || Italic || Underline; }
        }
    }

    public static class FormatPlan
    {
        /// <summary>
        /// Measures within 0.05 points count as already set, so float rounding on read-back does
        /// not cause a rewrite.
        /// </summary>
        private const float Tolerance = 0.05f;

        /// <summary>
        /// Which of the paragraph actions a request asks for against a paragraph's
        /// present state. An action whose requested value is already in effect,
        /// within a tolerance for measurements, is left out.
        /// </summary>
        public static ParagraphPlan Paragraph(ParagraphState now, FormatRequest wanted)
        {
            ParagraphPlan plan = new ParagraphPlan();
            plan.Alignment = wanted.Alignment != null && wanted.Alignment.Value != now.Alignment;
            plan.FirstLineIndent = Differs(wanted.FirstLineIndentPoints, now.FirstLineIndent);
            plan.LeftIndent = Differs(wanted.LeftIndentPoints, now.LeftIndent);
            plan.SpaceBefore = Differs(wanted.SpaceBefore, now.SpaceBefore);
            plan.SpaceAfter = Differs(wanted.SpaceAfter, now.SpaceAfter);
            if (wanted.LineSpacing != null)
            {
                LineSpacing spacing = LineSpacing.Of(wanted.LineSpacing.Value);
                // A line spacing is rewritten where the rule differs even if the points match, so
                // 1.0 as multiple is still changed to the single rule.
                plan.LineSpacing = spacing.Rule != now.LineSpacingRule
                    || Math.Abs(spacing.Points - now.LineSpacing) > Tolerance;
            }
            return plan;
        }

        /// <summary>
        /// Which of the character actions a request asks for, with the same
        /// leaving as Paragraph for a property already in the requested state.
        /// </summary>
        public static TextPlan Text(TextState now, FormatRequest wanted)
        {
            TextPlan plan = new TextPlan();
            plan.Bold = wanted.Bold != null
                && now.Bold != (wanted.Bold.Value ? TextState.On : 0);
            plan.Italic = wanted.Italic != null
                && now.Italic != (wanted.Italic.Value ? TextState.On : 0);
            plan.Underline = wanted.Underline != null
                && (wanted.Underline.Value
                    ? now.Underline == 0 || now.Underline == TextState.Mixed
                    : now.Underline != 0);
            return plan;
        }

        private static bool Differs(Nullable<float> wanted, float now)
        {
            return wanted != null && Math.Abs(wanted.Value - now) > Tolerance;
        }
    }

    /// <summary>
    /// Whether a span is text of the author's own, judged from the spans the
    /// author's own changes cover.
    /// </summary>
    public static class OwnText
    {
        /// <summary>
        /// Whether the whole of the span is covered by the given spans, together
        /// and without a gap.
        /// </summary>
        public static bool Covers(System.Collections.Generic.IList<Span> own, int from, int to)
        {
            // An empty or reversed span is never covered.
            if (to <= from)
                return false;

            int at = from;
            bool advanced = true;
            // Each pass jumps to the end of a span covering the cursor and stops once a pass moves
            // nothing: with 0-4 and 4-9, 0 to 9 is covered, while with 0-4 and 5-9 it stops at 4.
            while (at < to && advanced)
            {
                advanced = false;
                foreach (Span span in own)
                {
                    if (span.From <= at && span.To > at)
                    {
                        at = span.To;
                        advanced = true;
                    }
                }
            }
            return at >= to;
        }
    }

    public static class FormatTracking
    {
        /// <summary>
        /// Whether a formatting change is applied outside revision tracking:
        /// only where it is the author's own and untracked changes may be made.
        /// </summary>
        public static bool Untracked(bool own, bool onlyTrackedChanges)
        {
            return own && !onlyTrackedChanges;
        }
    }

    /// <summary>
    /// What reading a document's own change list says about one change: who
    /// made it, whether it was a change of formatting or of text, and where it
    /// starts and ends.
    /// </summary>
    public sealed class RevisionFact
    {
        public RevisionFact(string author, bool formatting, int start, int end)
            : this(author, formatting, start, end, null)
        {
        }

        /// <summary>
        /// One change's own description as the reader reports it, or null where
        /// none is reported.
        /// </summary>
        public RevisionFact(
            string author, bool formatting, int start, int end,
            string description)
        {
            Author = author;
            Formatting = formatting;
            Start = start;
            End = end;
            Description = description;
        }

        /// <summary>
        /// The change's own description, where one is known.
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// Whether this is the same change as an earlier reading, with a
        /// different description.
        /// </summary>
        public bool Refreshed(RevisionFact earlier)
        {
            // The description is left out of equality, so a refreshed reading counts as the same
            // change; both descriptions have to be known and differ.
            return Equals(earlier)
                && Description != null && earlier.Description != null
                && Description != earlier.Description;
        }

        /// <summary>
        /// The change's author, as the document reports it.
        /// </summary>
        public string Author { get; private set; }

        /// <summary>
        /// Whether the change was one of character or paragraph formatting rather
        /// than of text.
        /// </summary>
        public bool Formatting { get; private set; }

        /// <summary>
        /// Where the change's text starts.
        /// </summary>
        public int Start { get; private set; }

        /// <summary>
        /// Where it ends.
        /// </summary>
        public int End { get; private set; }

        public override bool Equals(object obj)
        {
            RevisionFact other = obj as RevisionFact;
            return other != null && Author == other.Author && Formatting == other.Formatting
                && Start == other.Start && End == other.End;
        }

        public override int GetHashCode()
        {
            // The author is left out of the hash; equal facts still get equal hashes since the
            // author only narrows equality.
            return Start * 397 ^ End ^ (Formatting ? 1 : 0);
        }
    }

    /// <summary>
    /// What a refused request reports: a stable machine-readable code and an
    /// English message for the person reading the log.
    /// </summary>
    public sealed class FormatFailure
    {
        public FormatFailure(string code, string message)
        {
            Code = code;
            Message = message;
        }

        public string Code { get; private set; }
        public string Message { get; private set; }
    }

}

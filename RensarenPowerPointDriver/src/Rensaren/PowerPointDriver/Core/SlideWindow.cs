using System;
using System.Collections.Generic;
using Rensaren.Driver.Core;

namespace Rensaren.PowerPointDriver.Core
{
    /// The window a deck's content is read through — decided here, where it can be tested.
    /// A whole deck cannot ride one reply.
    public static class SlideWindow
    {
        /// The size of a reply, in characters.
        public const int DefaultChars = 20000;
        public const int MaxChars = 60000;

        /// Slides from `from` to `to` (both 1-based, inclusive), in order, stopping where
        /// the budget is spent or the clock is. `readSlide` reads one slide; `outOfTime`
        /// is the dispatch deadline's answer to "is there still time".
        public static IDictionary<string, object> Read(
            int slideCount,
            IDictionary<string, object> parameters,
            Func<int, IDictionary<string, object>> readSlide,
            Func<bool> outOfTime)
        {
            int from = Math.Max(1, Parameters.Int(parameters, "from", 1));
            // A "to" beyond the deck is clamped to its last slide; when from > to the loop never
            // runs and the result is an empty, complete window.
            int to = Math.Min(slideCount, Parameters.Int(parameters, "to", slideCount));
            // The budget is clamped to 1..60000 characters.
            int maxChars = Math.Min(MaxChars, Math.Max(1, Parameters.Int(parameters, "maxChars", DefaultChars)));
            var slides = new List<object>();
            int spent = 0;
            int next = 0;
            bool truncated = false;
            for (int index = from; index <= to; index++)
            {
                // At least one slide always comes: the window never comes back empty of a
                // slide when there was one to give.
                if (slides.Count > 0 && outOfTime()) { next = index; break; }
                var slide = readSlide(index);
                // A slide's size is measured as its JSON length before any clipping, and that is
                // the amount charged to spent.
                int size = Json.Write(slide).Length;
                // A slide that would overflow the budget is left for the next window unless it is
                // the first, so any non-empty range always returns at least one slide.
                if (slides.Count > 0 && spent + size > maxChars) { next = index; break; }
                if (size > maxChars)
                {
                    // Only a lone first slide can reach this branch; its strings are cut so that
                    // it fits.
                    Clip(slide, maxChars);
                    truncated = true;
                }
                slides.Add(slide);
                spent += size;
            }
            var result = new Dictionary<string, object>
            {
                { "slideCount", (double)slideCount },
                { "slides", slides },
                { "complete", next == 0 },
            };
            if (next != 0) result["nextSlide"] = (double)next;
            if (truncated) result["truncated"] = true;
            return result;
        }

        /// Clips every string under a slide to an equal share of the budget — a table's
        /// cells included, so no cell can swallow the rest by being the first in walk order.
        static void Clip(IDictionary<string, object> slide, int budget)
        {
            var texts = new List<KeyValuePair<IDictionary<string, object>, string>>();
            Collect(slide, texts);
            if (texts.Count == 0) return;
            // For example, a budget of 20000 across 8 strings gives each string 2500 characters;
            // the Max(1, ...) floor stops the share from reaching zero when there are many
            // strings.
            int share = Math.Max(1, budget / texts.Count);
            foreach (var text in texts)
            {
                var value = (string)text.Key[text.Value];
                // Only strings longer than the share are cut, and a cut string's dictionary gets
                // its own truncated flag.
                if (value.Length <= share) continue;
                text.Key[text.Value] = value.Substring(0, share);
                text.Key["truncated"] = true;
            }
            slide["truncated"] = true;
        }

        static void Collect(object value, List<KeyValuePair<IDictionary<string, object>, string>> texts)
        {
            var fields = value as IDictionary<string, object>;
            if (fields != null)
            {
                foreach (var field in fields)
                {
                    // Only "text" and "notes" strings are clipped; other strings, such as names,
                    // are kept whole.
                    if (field.Value is string && (field.Key == "text" || field.Key == "notes"))
                        texts.Add(new KeyValuePair<IDictionary<string, object>, string>(fields, field.Key));
                    else
                        Collect(field.Value, texts);
                }
                return;
            }
            // A string is not an IEnumerable<object>, so strings under other keys stop the walk
            // here.
            var items = value as System.Collections.Generic.IEnumerable<object>;
            if (items == null) return;
            foreach (var item in items) Collect(item, texts);
        }
    }
}

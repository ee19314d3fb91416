/*
 * Holds the string result codes an edit can report, plus two contracts. An editor applies one
 * operation and returns its result as a dictionary, and an undo boundary opens a labelled batch
 * and exposes the OneUndoConfirmed flag.
 */
using System.Collections;
using System.Collections.Generic;

namespace Rensaren.PowerPointDriver.Core
{
    public static class EditCodes
    {
        public const string Applied = "applied";
        public const string Stopped = "stopped";
        /// <summary>
        /// Unlike its neighbours, this value differs from its constant's name, so search for it by
        /// value as well as by Forbidden.
        /// </summary>
        public const string Forbidden = "forbidden_by_product";
        public const string Invalid = "invalid_operation";
        public const string NotFound = "not_found";
        public const string TextMismatch = "text_mismatch";
        public const string ChartFailed = "chart_failed";
        public const string TimedOut = "timed_out";
        public const string Modal = "editor_modal";
        public const string EditorFailed = "editor_failed";
    }

    public interface IDeckEditor
    {
        IDictionary<string, object> Apply(EditOperation operation);
    }

    public interface IUndoBoundary
    {
        void BeginBatch(string label);

        bool OneUndoConfirmed { get; }
    }
}

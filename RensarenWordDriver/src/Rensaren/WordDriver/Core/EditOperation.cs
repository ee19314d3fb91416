namespace Rensaren.WordDriver.Core
{
    /// <summary>
    /// One edit in a batch, as the request gave it.
    /// </summary>
    public sealed class EditOperation
    {
        /// <summary>The operation's name.</summary>
        public string Op { get; set; }

        /// <summary>Where it was in the request, for reporting.</summary>
        public int Index { get; set; }

        /// <summary>The paragraph the assistant addressed, 0-based. Unused by export_pdf.</summary>
        public int Paragraph { get; set; }

        /// <summary>The plain text the assistant read there. Unused by export_pdf.</summary>
        public string Expected { get; set; }

        /// <summary>What the operation puts in the place of the expected text, where it does that.</summary>
        public string Replacement { get; set; }

        /// <summary>Whether the new paragraph goes after its address rather than before it.</summary>
        public bool After { get; set; }

        /// <summary>What the operation places at the address, where it places text.</summary>
        public string Text { get; set; }

        /// <summary>The requested change, when the operation makes one.</summary>
        public FormatRequest Format { get; set; }
    }
}

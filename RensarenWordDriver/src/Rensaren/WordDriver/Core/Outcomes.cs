namespace Rensaren.WordDriver.Core
{
    /// <summary>How a search for expected text in a reading came out.</summary>
    public enum Located
    {
        /// <summary>Found once, with nothing left out inside it: the place may be edited.</summary>
        Matched,
        /// <summary>Not in the reading at all.</summary>
        NotFound,
        /// <summary>In the reading more than once, so the place cannot be told.</summary>
        Ambiguous,
        /// <summary>Found once, but text left out of the comparison lies inside it or is all there is.</summary>
        NotAlone,
        /// <summary>Nothing was expected, yet the reading has text.</summary>
        NotEmpty
    }

    /// <summary>How one of the assistant's own changes is taken back.</summary>
    public enum TakeBackWay
    {
        /// <summary>Rejected whole.</summary>
        Reject,
        /// <summary>Left as it is.</summary>
        Leave,
        /// <summary>Only the part inside the span is removed.</summary>
        Trim,
        /// <summary>It cannot be taken back, so the operation is refused.</summary>
        Refuse
    }

    /// <summary>Which paragraph mark goes with a paragraph the assistant inserted whole.</summary>
    public enum MarkTaken
    {
        None,
        /// <summary>The paragraph's own mark.</summary>
        Own,
        /// <summary>The mark of the paragraph before it.</summary>
        Preceding
    }

    /// <summary>What inserting after the last paragraph of the document does.</summary>
    public enum LastParagraphWay
    {
        /// <summary>The new paragraph follows the text as any other would.</summary>
        AfterText,
        /// <summary>The new paragraph starts a paragraph of its own, set back to body text.</summary>
        NewParagraph,
        /// <summary>The insertion is refused.</summary>
        Refuse
    }
}

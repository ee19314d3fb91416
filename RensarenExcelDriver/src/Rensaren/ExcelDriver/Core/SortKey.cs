namespace Rensaren.ExcelDriver.Core
{
    /// <summary>A column to order rows by, and the way round they are ordered by it.</summary>
    public sealed class SortKey
    {
        /// <summary>The absolute column number, whichever of the range it is.</summary>
        public int Column;

        /// <summary>True when the biggest comes first.</summary>
        public bool Descending;
    }
}

namespace Rensaren.ExcelDriver.Core
{
    /// <summary>A rule by which the look of a cell depends on what it holds.</summary>
    public sealed class ConditionalRule
    {
        /// <summary>Compares what a cell holds with a value or another cell.</summary>
        public const string CellValue = "cell_value";

        /// <summary>Applies where a formula is true.</summary>
        public const string Formula = "formula";

        /// <summary>Colours a range by the value each cell holds.</summary>
        public const string ColorScale = "color_scale";

        /// <summary>Fills each cell with a bar whose length follows its value in the range.</summary>
        public const string DataBar = "data_bar";

        /// <summary>Which kind of rule this is.</summary>
        public string Kind;

        /// <summary>For cell value: the comparison.</summary>
        public string Operator;

        /// <summary>For cell value: what a cell is compared with, and for a formula: the formula itself.</summary>
        public string Value;

        /// <summary>For cell value between: the upper end; see <see cref="Value"/>.</summary>
        public string Value2;

        /// <summary>What a cell looks like when the rule is met.</summary>
        public CellFormat Look;
    }
}

namespace Rensaren.ExcelDriver.Core
{
    /// <summary>One value field summarised with one function.</summary>
    public sealed class ValueField
    {
        /// <summary>The heading the field gives in the source.</summary>
        public string Field;

        /// <summary>The function name, spelled out.</summary>
        public string Summary;
    }
}

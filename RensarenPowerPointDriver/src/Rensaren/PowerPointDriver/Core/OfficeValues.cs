namespace Rensaren.PowerPointDriver.Core
{
    /// Office's own numbers, named here apart from the types that carry them.
    public static class OfficeValues
    {
        /// <summary>
        /// Office's true is -1, not 1, so a boolean written to a property must use this value.
        /// </summary>
        public const int True = -1; // msoTrue
        public const int False = 0;
        public const int ShapeGroup = 6;
        public const int TextHorizontal = 1;  // msoTextOrientationHorizontal
        public const int ConnectorStraight = 1;
        public const int ConnectorElbow = 2;
        public const int ArrowheadTriangle = 2;
        public const int FontLatin = 1;

        /// The AutoShape number of a shape kind the model may ask for.
        public static int AutoShape(string kind)
        {
            // Only these kinds map to numbers; any other name is refused as invalid_operation
            // rather than passed on to PowerPoint.
            switch (kind)
            {
                case "rectangle": return 1;
                case "parallelogram": return 2;
                case "diamond": return 4;
                case "rounded_rectangle": return 5;
                case "oval": return 9;
                case "right_arrow": return 33;
                case "chevron": return 52;
                default: throw new EditRefused(EditCodes.Invalid, "Unknown shape kind " + kind);
            }
        }
    }
}

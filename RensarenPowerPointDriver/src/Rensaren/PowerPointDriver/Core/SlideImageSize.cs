using System;

namespace Rensaren.PowerPointDriver.Core
{
    /// The size of a slide's bitmap, decided where its arithmetic can be tested.
    public static class SlideImageSize
    {
        public const int DefaultSide = 1280;
        public const int SmallestSide = 256;
        public const int LargestSide = 1600;
        public const int MaxBytes = 4194304;   // 4 MiB

        /// The requested longest side, bounded.
        public static int Side(int requested)
        {
            // The request is clamped to 256..1600, so 100 becomes 256 and 5000 becomes 1600.
            return Math.Min(LargestSide, Math.Max(SmallestSide, requested));
        }

        /// The slide's own shape kept: its longest side is `side`, the other follows.
        public static void Fit(double slideWidth, double slideHeight, int side, out int width, out int height)
        {
            if (slideWidth <= 0 || slideHeight <= 0) throw new ArgumentException("Slide size must be positive");
            // The longer side scales to `side`: a 960x540 slide at side 1280 gives k = 1.333, so
            // the image is 1280x720.
            double k = side / Math.Max(slideWidth, slideHeight);
            // The Max(1, ...) floor keeps a very thin slide from rounding down to a zero-pixel
            // side.
            width = Math.Max(1, (int)Math.Round(slideWidth * k));
            height = Math.Max(1, (int)Math.Round(slideHeight * k));
        }
    }
}

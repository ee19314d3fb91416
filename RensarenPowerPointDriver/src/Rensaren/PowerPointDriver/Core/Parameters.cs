using System;
using System.Collections.Generic;

namespace Rensaren.PowerPointDriver.Core
{
    /// A request's numeric parameters, read with a fallback.
    public static class Parameters
    {
        /// The whole number a parameter holds, kept within an int's range; the fallback
        /// where it is missing or not a number.
        public static int Int(IDictionary<string, object> parameters, string name, int fallback)
        {
            object value;
            // JSON numbers arrive as double, so an int or a numeric string here also falls back.
            if (!parameters.TryGetValue(name, out value) || !(value is double)) return fallback;
            // The value is clamped before the cast, so 1e12 becomes int.MaxValue instead of
            // overflowing; any fraction is cut toward zero.
            return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, (double)value));
        }
    }
}

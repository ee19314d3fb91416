using System;

namespace Rensaren.ExcelDriver.Core
{
    /// <summary>
    /// An edit that could not be made, and made the whole batch be taken back.
    /// </summary>
    public sealed class EditFailure : Exception
    {
        public EditFailure(string code, string message) : base(message)
        {
            // Code is what callers tell failures apart by; the message is for people and may be
            // cut short.
            Code = code;
        }

        /// <summary>What was wrong, as a code the caller can tell apart.</summary>
        public string Code { get; private set; }
    }
}

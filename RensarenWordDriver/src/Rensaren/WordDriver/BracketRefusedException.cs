using System;
using System.Collections.Generic;

namespace Rensaren.WordDriver
{
    /// <summary>
    /// The bracket could not be opened, so nothing of the batch ran. The code goes to the hub as the
    /// batch's refusal; Unrestored names the settings that could not be put back on the way out.
    /// </summary>
    sealed class BracketRefusedException : Exception
    {
        public BracketRefusedException(string code, string message) : base(message)
        {
            Code = code;
            Unrestored = new List<string>();
        }

        public string Code { get; private set; }

        public IList<string> Unrestored { get; set; }
    }
}

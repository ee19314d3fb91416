using System.Collections.Generic;

namespace Rensaren.Driver.Core {
    /// <summary>The hub's answer to hello.</summary>
    public sealed class HelloOutcome {
        public HelloOutcome(bool accepted, string reason, IList<string> forbidden) {
            Accepted = accepted;
            Reason = reason;
            Forbidden = forbidden;
        }

        public bool Accepted { get; private set; }

        /// <summary>Why the hub refused, such as version_mismatch; null when it gave no reason.</summary>
        public string Reason { get; private set; }

        /// <summary>The operations the hub does not allow this driver; empty when it names none.</summary>
        public IList<string> Forbidden { get; private set; }
    }
}

/*
 * Holds the identity block a driver reports in its hello as six read-only values, set once in the
 * constructor and never changed afterwards.
 */
using System.Collections.Generic;

namespace Rensaren.Driver.Core {
    /// <summary>
    /// The hello identity block as a driver reports it: who the driver says it is.
    /// </summary>
    public sealed class DriverIdentity {
        public DriverIdentity(
            string type, string profile, string application, string frameClass,
            string subject, IList<object> capabilities) {
            Type = type;
            Profile = profile;
            Application = application;
            FrameClass = frameClass;
            Subject = subject;
            Capabilities = capabilities;
        }

        public string Type { get; private set; }

        public string Profile { get; private set; }

        /// <summary>
        /// DriverConnection builds its refusal messages from this value, as in "… is showing a
        /// dialog" and "… is closing".
        /// </summary>
        public string Application { get; private set; }

        public string FrameClass { get; private set; }

        public string Subject { get; private set; }

        public IList<object> Capabilities { get; private set; }
    }
}

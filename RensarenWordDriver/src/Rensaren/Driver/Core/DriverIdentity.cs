using System.Collections.Generic;

namespace Rensaren.Driver.Core
{
    /// <summary>
    /// What a driver announces in its hello: its type, profile, host application
    /// and capabilities.
    /// </summary>
    public sealed class DriverIdentity
    {
        /// <summary>
        /// Capabilities is sent in the hello as given; the constructor does not copy it.
        /// </summary>
        public DriverIdentity(string type, string profile, string application, string frameClass,
                              string subject, IList<object> capabilities)
        {
            Type = type;
            Profile = profile;
            Application = application;
            FrameClass = frameClass;
            Subject = subject;
            Capabilities = capabilities;
        }

        public string Type { get; private set; }
        public string Profile { get; private set; }
        public string Application { get; private set; }
        /// <summary>The host's main window class.</summary>
        public string FrameClass { get; private set; }
        /// <summary>The profile's head noun, lower-cased, for the pane's messages only.</summary>
        public string Subject { get; private set; }
        public IList<object> Capabilities { get; private set; }
    }
}

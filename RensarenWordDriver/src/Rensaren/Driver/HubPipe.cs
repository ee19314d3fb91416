using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using Rensaren.Driver.Core;

namespace Rensaren.Driver
{
    /// <summary>
    /// Finds the Hub's recorded endpoints and dials its named pipe, keeping the
    /// connection only when the pipe belongs to the current user.
    /// </summary>
    internal static class HubPipe
    {
        /// <summary>
        /// Applies only to the pipe connect; a missing Hub costs at most two seconds per endpoint.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);

        public static System.Collections.Generic.IList<HubEndpoint> Endpoints()
        {
            return EndpointDiscovery.FindAll(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        }

        /// <summary>The connected pipe, or null when it cannot be reached or is not the user's.</summary>
        public static Stream Dial(HubEndpoint endpoint)
        {
            NamedPipeClientStream pipe = null;
            try
            {
                // Identification level lets the server learn who dials without acting as the user.
                pipe = new NamedPipeClientStream(".", endpoint.PipeName,
                    PipeDirection.InOut, PipeOptions.Asynchronous,
                    TokenImpersonationLevel.Identification);
                pipe.Connect((int)Timeout.TotalMilliseconds);
                if (PipeOwner.IsCurrentUser(pipe)) return pipe;
                // Another account's pipe under the same well-known name: never
                // connect, never hello - document contents ride this wire.
                pipe.Dispose();
                return null;
            }
            catch (Exception)
            {
                // Any failure, including a timeout or a missing pipe, yields null so the caller
                // tries the next endpoint.
                if (pipe != null) pipe.Dispose();
                return null;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using Rensaren.Driver.Core;

namespace Rensaren.Driver {
    /// <summary>
    /// Where endpoints come from and how to dial them, in one place.
    /// </summary>
    internal static class HubPipe {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);

        public static IList<HubEndpoint> Endpoints() {
            return EndpointDiscovery.FindAll(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        }

        /// <summary>Open the endpoint's pipe, or null — refused, gone since the scan that produced
        /// it, or owned by someone other than this account.</summary>
        public static Stream Dial(HubEndpoint endpoint) {
            NamedPipeClientStream pipe = null;
            try {
                // Identification lets the server check this client's identity without acting as
                // it.
                pipe = new NamedPipeClientStream(".", endpoint.PipeName,
                    PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
                // Connect throws after two seconds if no server instance is free; the catch turns
                // that into null.
                pipe.Connect((int)Timeout.TotalMilliseconds);
                // A pipe that connected but fails the owner check is closed, not returned.
                if (PipeOwner.IsCurrentUser(pipe, endpoint.PipeName))
                    return pipe;
                pipe.Dispose();
                return null;
            } catch (Exception) {
                // The pipe may still be null if construction itself threw, for example on a null
                // PipeName.
                if (pipe != null) pipe.Dispose();
                return null;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Rensaren.Driver.Core;
using Xunit;

namespace Rensaren.Driver.Tests {
    public class ConnectionTests {
        /// <summary>
        /// Reads the params map of a hub message; the cast throws if the message has none, so it is
        /// used only on messages already picked by Is.
        /// </summary>
        private static IDictionary<string, object> Params(IDictionary<string, object> message) {
            return (IDictionary<string, object>)message["params"];
        }

        /// <summary>
        /// True only when the message names this method; replies carry no method, so they never
        /// match.
        /// </summary>
        private static bool Is(IDictionary<string, object> message, string method) {
            object name;
            return message.TryGetValue("method", out name) && (string)name == method;
        }

        [Fact]
        public void Connect_finds_the_hub_and_says_hello_with_the_open_documents() {
            using (var harness = new Harness()) {
                // The hub accepts hello and forbids one kind, which the driver must take over from
                // the hub's answer.
                harness.ServeHub(null, "test.delete");
                harness.Connect();

                Assert.Equal(ConnectionState.Connected, harness.Connection.State);
                Assert.Equal(new[] { "test.delete" }, harness.Connection.Forbidden);
                // Single also proves that hello was sent exactly once.
                var hello = Params(harness.Hub.Received.Single(m => Is(m, "hello")));
                Assert.Equal("test-com", ((IDictionary<string, object>)hello["identity"])["type"]);
                Assert.Equal(harness.Shell.Version, hello["version"]);
                // The documents come in the harness's order: the first is inactive and has a pages
                // metric of 3, the second is active and carries no metrics key at all.
                var documents = ((object[])hello["documents"]).Cast<IDictionary<string, object>>().ToList();
                Assert.Equal(new[] { "Отчёт", "План" }, documents.Select(d => d["title"]));
                Assert.Equal(new object[] { false, true }, documents.Select(d => d["active"]));
                Assert.Equal(3, Convert.ToInt32(((IDictionary<string, object>)documents[0]["metrics"])["pages"]));
                Assert.False(documents[1].ContainsKey("metrics"));
                // The ribbon state is queried through OnMain, on the thread where the shell lives.
                Assert.True(harness.OnMain(() => harness.Shell.DisconnectEnabled() && !harness.Shell.ConnectEnabled()));
                // Scripts reach the same connection through the add-in instance's Object.
                var automation = (IDriverAutomation)harness.Instance.Object;
                Assert.Equal("Connected", automation.State);
            }
        }

        /// <summary>
        /// version_mismatch must set RefusedForVersion and put the shell's own version in the
        /// message; any other reason appears in the message as it came.
        /// </summary>
        [Theory]
        [InlineData("version_mismatch", true)]
        [InlineData("not_signed_in", false)]
        public void A_refused_hello_leaves_the_driver_refused_with_its_reason(string reason, bool forVersion) {
            using (var harness = new Harness()) {
                harness.ServeHub(reason);
                harness.Connect();

                Assert.Equal(ConnectionState.Refused, harness.Connection.State);
                Assert.Equal(forVersion, harness.Connection.RefusedForVersion);
                Assert.Contains(forVersion ? harness.Shell.Version : reason, harness.Connection.Message);
                Assert.Equal(Messages.StatusLabel(ConnectionState.Refused, forVersion, false),
                    harness.OnMain(() => harness.Shell.StatusLabel()));
                // After a refusal, Connect is enabled again so the user can retry.
                Assert.True(harness.OnMain(() => harness.Shell.ConnectEnabled()));
            }
        }

        [Fact]
        public void Connect_with_no_hub_running_is_not_found() {
            using (var harness = new Harness()) {
                harness.ServeHub();
                harness.Hub.Dispose();   // the endpoint file is gone and nothing serves the pipe
                harness.Connect();

                Assert.Equal(ConnectionState.NotFound, harness.Connection.State);
            }
        }

        [Fact]
        public void A_request_is_answered_by_the_host_for_the_document_of_its_key() {
            using (var harness = new Harness()) {
                harness.ServeHub(null, "test.delete");
                harness.Connect();

                // Key "1" is the first harness document, since keys are given in order from 1; the
                // reply echoes its title, the params and the forbidden list the host was handed.
                var reply = harness.Ask("test.echo", "{\"key\":\"1\",\"n\":2}");

                var result = (IDictionary<string, object>)reply["result"];
                Assert.Equal("Отчёт", result["title"]);
                // JSON numbers come back as doubles, so the value is converted before comparing.
                Assert.Equal(2, Convert.ToInt32(((IDictionary<string, object>)result["params"])["n"]));
                Assert.Equal(new object[] { "test.delete" }, (object[])result["forbidden"]);
            }
        }

        /// <summary>
        /// An unknown key gives -32602, a method the host rejects through
        /// DriverConnection.UnknownMethod gives -32601, and an exception from the host gives -32603
        /// with its message appended.
        /// </summary>
        [Theory]
        [InlineData("test.echo", "{\"key\":\"9\"}", -32602, "No open document with key 9")]
        [InlineData("test.other", "{\"key\":\"1\"}", -32601, "Method not found")]
        [InlineData("test.fail", "{\"key\":\"1\"}", -32603, "Internal error: broken")]
        public void A_request_the_driver_cannot_serve_gets_an_error_reply(string method, string parameters, int code, string message) {
            using (var harness = new Harness()) {
                harness.ServeHub();
                harness.Connect();

                var error = (IDictionary<string, object>)harness.Ask(method, parameters)["error"];

                Assert.Equal(code, Convert.ToInt32(error["code"]));
                Assert.Equal(message, error["message"]);
            }
        }

        [Fact]
        public void A_request_while_a_dialog_shows_is_refused_with_its_title_and_a_failed_probe_is_no_dialog() {
            using (var harness = new Harness()) {
                harness.ServeHub();
                harness.Connect();

                // While ModalTitle returns a title, the request is refused with code -32010 and
                // the title is put in error.data.
                harness.Host.Modal = () => "Сохранить как";
                var error = (IDictionary<string, object>)harness.Ask("test.echo", "{\"key\":\"1\"}")["error"];
                Assert.Equal(-32010, Convert.ToInt32(error["code"]));
                Assert.Equal("Сохранить как", ((IDictionary<string, object>)error["data"])["title"]);

                // A probe that throws, as a missing native entry point does, counts as no dialog,
                // and the request is served.
                harness.Host.Modal = () => { throw new EntryPointNotFoundException("user32"); };
                Assert.True(harness.Ask("test.echo", "{\"key\":\"1\"}").ContainsKey("result"));
            }
        }

        [Fact]
        public void Documents_opened_closed_and_activated_reach_the_hub() {
            using (var harness = new Harness()) {
                harness.ServeHub();
                harness.Connect();
                var added = new object();

                // The edit runs on the add-in thread and ends with Changed, the callback the
                // driver gave to Subscribe, so the driver reconciles the list there.
                harness.OnMain(() => {
                    harness.Host.Documents.RemoveAt(0);
                    harness.Host.Documents.Add(new TrackedDocument(added, "Новый", null, null));
                    harness.Host.Changed();
                });
                // The added document gets key 3 because keys 1 and 2 went to the starting
                // documents and are never reused; the removed first document closes under key 1.
                // The waits are needed because events reach the hub asynchronously.
                Assert.True(harness.Hub.WaitFor(m => Is(m, "hub.document_opened") && (string)Params(m)["key"] == "3"
                    && (string)Params(m)["title"] == "Новый", TimeSpan.FromSeconds(20)));
                Assert.True(harness.Hub.WaitFor(m => Is(m, "hub.document_closed") && (string)Params(m)["key"] == "1", TimeSpan.FromSeconds(20)));

                // Adding the document left the second one in front, so only making the added one
                // active and raising Changed produces the activation.
                harness.OnMain(() => { harness.Host.Active = added; harness.Host.Changed(); });
                Assert.True(harness.Hub.WaitFor(m => Is(m, "hub.document_activated") && (string)Params(m)["key"] == "3", TimeSpan.FromSeconds(20)));
            }
        }

        [Fact]
        public void Disconnect_closes_the_session_and_a_hub_that_hangs_up_is_noticed() {
            using (var harness = new Harness()) {
                harness.ServeHub();
                harness.Connect();

                // The state and the host subscription are already reset when PressDisconnect
                // returns, so they are checked at once.
                harness.OnMain(() => harness.Shell.PressDisconnect());
                Assert.Equal(ConnectionState.NotConnected, harness.Connection.State);
                Assert.False(harness.Host.Subscribed);

                // The same shell must be able to connect again after a disconnect.
                harness.Connect();
                Assert.Equal(ConnectionState.Connected, harness.Connection.State);
                // The hub hanging up is noticed asynchronously, so the state is polled; the driver
                // must also drop its subscription to host events.
                harness.Hub.Dispose();
                Assert.True(harness.Until(() => harness.Connection.State == ConnectionState.NotConnected));
                Assert.Contains("прервалась", harness.Connection.Message);
                Assert.False(harness.Host.Subscribed);
            }
        }
    }
}

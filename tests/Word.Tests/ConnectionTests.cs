/*
 * Exercises the add-in's connection lifecycle against the hub through a Session. It covers the
 * ribbon before connecting, the hello sent on connecting with each open document and its counts,
 * disconnecting, and a hub that is missing or refuses. It also covers document events forwarded
 * once connected, the scripting entry point, and the error for an unknown method. Each test builds
 * its own Session from name and text pairs, presses Connect or runs commands, and checks the
 * ribbon text, the session state or what the hub received.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Rensaren.WordDriver.Tests {
    public class ConnectionTests {
        /// <summary>
        /// Name and text pairs, opened in this order, so the contract gets key 1 and the memo key
        /// 2. The contract's three lines make 3 paragraphs, with one tracked insertion and one
        /// comment, which the hello's metrics must report.
        /// </summary>
        internal static readonly string[] Two = {
            "contract.txt", "# Предмет\nТовар{+Мария|, указанный в спецификации,} передаётся до марта.\n{!Иван|Пеня|Проверить}\n",
            "memo.txt", "Прошу согласовать закупку.\n"
        };

        [Fact]
        public void Ribbon_OnLoad_ShowsNotConnectedWithOnlyConnectEnabled() {
            using (var s = new Session(Two)) {
                var ribbon = s.Run("ribbon");
                // Each ribbon line gives a control id, a colon and its label; buttons end with
                // their enabled state in brackets, and the status line holds several parts
                // separated by bars.
                Assert.Contains("RensarenStatus: Rensaren: не подключено | Ассистент Rensaren | Не подключено.", ribbon);
                Assert.Contains("RensarenConnect: Подключиться [enabled]", ribbon);
                Assert.Contains("RensarenDisconnect: Отключиться [disabled]", ribbon);
            }
        }

        [Fact]
        public void Connect_SaysHelloWithTheOpenDocumentsAndTheirMetrics() {
            using (var s = new Session(Two)) {
                Assert.Equal("Connected", s.Connect());
                Assert.True(s.Heard("hello", p => ((IDictionary<string, object>)p["identity"])["type"] as string == "word-com"));
                var hello = s.Hub.Received.First(m => (string)m["method"] == "hello");
                var documents = ((object[])((IDictionary<string, object>)hello["params"])["documents"]).Cast<IDictionary<string, object>>().ToList();
                // Documents are listed in opening order, and the memo, opened last, is the one
                // marked active.
                Assert.Equal(new[] { "contract.txt", "memo.txt" }, documents.Select(d => (string)d["title"]));
                var metrics = (IDictionary<string, object>)documents[0]["metrics"];
                Assert.Equal(3, metrics["paragraphs"]);
                Assert.Equal(1, metrics["revisions"]);
                Assert.Equal(1, metrics["comments"]);
                Assert.Equal(true, documents[1]["active"]);
                var ribbon = s.Run("ribbon");
                Assert.Contains("Rensaren: подключено", ribbon);
                Assert.Contains("RensarenDisconnect: Отключиться [enabled]", ribbon);
                // The ribbon's invalidation count must have risen, so that the connected labels
                // are actually redrawn.
                Assert.True(s.Word.Ribbon.Invalidated > 0);
            }
        }

        [Fact]
        public void Disconnect_EndsTheSession() {
            using (var s = new Session(Two)) {
                s.Connect();
                s.Run("press RensarenDisconnect");
                Assert.Equal("NotConnected", s.State);
                Assert.Contains("RensarenStatus: Rensaren: не подключено", s.Run("ribbon"));
                // The hub no longer reaches the driver.
                Assert.Null(s.Hub.Request("document.read", "{\"key\":\"1\"}", System.TimeSpan.FromSeconds(2)));
            }
        }

        [Fact]
        public void Connect_WithNoHubRunning_IsNotFound() {
            // With hub false no hub starts, and Session has deleted the endpoint file, so there is
            // nothing to find. Connect stays enabled for another try.
            using (var s = new Session(Two, hub: false)) {
                Assert.Equal("NotFound", s.Connect());
                var ribbon = s.Run("ribbon");
                Assert.Contains("Rensaren: не найден", ribbon);
                Assert.Contains("Запустите Rensaren", ribbon);
                Assert.Contains("RensarenConnect: Подключиться [enabled]", ribbon);
            }
        }

        [Theory]
        [InlineData("version_mismatch", "Rensaren: нужно обновление", "Эта версия надстройки")]
        [InlineData("not_signed_in", "Rensaren: отказано", "Rensaren не разрешил работу с документами Word: not_signed_in.")]
        public void Hello_Refused_ShowsWhy(string reason, string label, string message) {
            // The hub answers hello with the given refusal reason. Each reason gets its own ribbon
            // label, and the script object's Message explains it.
            using (var s = new Session(Two, refuse: reason)) {
                Assert.Equal("Refused", s.Connect());
                Assert.Contains(label, s.Run("ribbon"));
                Assert.Contains(message, s.Run("script Message"));
            }
        }

        [Fact]
        public void Documents_OpenedActivatedClosed_ReachTheHub() {
            using (var s = new Session(Two)) {
                s.Connect();
                s.Run("new");
                // A new document is opened active and announced by its title. Later events carry
                // only the key, 1 for the contract and 2 for the memo.
                Assert.True(s.Heard("hub.document_opened", p => (string)p["title"] == "Документ1" && (bool)p["active"]));
                s.Run("activate contract.txt");
                Assert.True(s.Heard("hub.document_activated", p => (string)p["key"] == "1"));
                s.Run("close memo.txt");
                Assert.True(s.Heard("hub.document_closed", p => (string)p["key"] == "2"));
            }
        }

        [Fact]
        public void NewDocument_DropsTheVerdictOfAnAttemptThatFailed() {
            // Opening a document after a failed attempt turns the NotFound verdict back into
            // NotConnected.
            using (var s = new Session(Two, hub: false)) {
                Assert.Equal("NotFound", s.Connect());
                s.Run("new");
                Assert.Equal("NotConnected", s.State);
            }
        }

        [Fact]
        public void Script_ReachesAutomationThroughTheAddInObject() {
            using (var s = new Session(Two)) {
                // script Connect returns as soon as the call is made and the connection finishes
                // later, so Until polls State every 50 ms, up to 200 times.
                Assert.Equal("Connect called", s.Run("script Connect"));
                Assert.Equal("Connected", s.Until(() => s.State == "Connected"));
                Assert.StartsWith("Подключено", s.Run("script Message"));
            }
        }

        [Fact]
        public void UnknownMethod_IsMethodNotFound() {
            using (var s = new Session(Two)) {
                s.Connect();
                // The code and message are JSON-RPC's standard Method not found error.
                var error = (IDictionary<string, object>)s.Request("document.summarize", "{\"key\":\"1\"}")["error"];
                Assert.Equal(-32601, error["code"]);
                Assert.Equal("Method not found", error["message"]);
            }
        }
    }
}

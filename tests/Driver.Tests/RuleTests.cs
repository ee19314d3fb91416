/*
 * Unit tests of the driver core pieces that need no host or hub. They cover the JSON reader and
 * writer, finding hub endpoint files and picking a live pipe among them, the tracker that keys
 * documents and reports changes, modal dialog detection from a window list, and the hub client's
 * timeout and close handling on a raw named pipe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using Rensaren.Driver.Core;
using Xunit;

namespace Rensaren.Driver.Tests {
    public class JsonTests {
        [Fact]
        public void Parse_gives_maps_lists_doubles_and_unescaped_strings() {
            // Every number parses to a double, including 1 and the exponent form; the backslash
            // escapes are decoded; surrounding whitespace is allowed; and {} gives an empty map.
            var value = (IDictionary<string, object>)Json.Parse(
                " {\"a\": [1, -2.5e1, true, null], \"b\": \"x\\\"\\u0416\\n\", \"c\": {}} ");

            Assert.Equal(new object[] { 1d, -25d, true, null }, (IList<object>)value["a"]);
            Assert.Equal("x\"Ж\n", value["b"]);
            Assert.Empty((IDictionary<string, object>)value["c"]);
        }

        /// <summary>
        /// Each case is invalid JSON: empty text, an unclosed object, a missing colon, a trailing
        /// comma, a leading zero, an unterminated string, a cut-off literal, and two values in a
        /// row.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("{")]
        [InlineData("{\"a\" 1}")]
        [InlineData("[1,]")]
        [InlineData("01")]
        [InlineData("\"open")]
        [InlineData("tru")]
        [InlineData("{} {}")]
        public void Parse_refuses_text_that_is_not_json(string text) {
            Assert.Throws<FormatException>(() => Json.Parse(text));
        }

        [Fact]
        public void Write_keeps_a_message_on_one_line_and_reads_back_the_same() {
            var value = new Dictionary<string, object> {
                { "text", "строка\nвторая \"q\" \\" }, { "n", 0.1 }, { "list", new List<object> { 1d, false, null } } };

            // The newline inside the string must be written escaped so the message stays on one
            // line; quotes and backslashes must survive, and 0.1 must read back as the same
            // double.
            string line = Json.Write(value);

            Assert.DoesNotContain("\n", line);
            var back = (IDictionary<string, object>)Json.Parse(line);
            Assert.Equal(value["text"], back["text"]);
            Assert.Equal(0.1, back["n"]);
            Assert.Equal((IList<object>)value["list"], (IList<object>)back["list"]);
        }
    }

    public class EndpointDiscoveryTests {
        /// <summary>
        /// The address is a pipe path escaped for both C# and JSON; the pipe name is what follows
        /// the pipe prefix, matched regardless of case. A non-pipe address still gives an endpoint,
        /// with a null pipe name.
        /// </summary>
        [Theory]
        [InlineData("{\"protocol\":1,\"address\":\"\\\\\\\\.\\\\pipe\\\\hub-1\",\"hubVersion\":\"2.0\"}", "hub-1")]
        [InlineData("{\"protocol\":1,\"address\":\"\\\\\\\\.\\\\PIPE\\\\x\"}", "x")]
        [InlineData("{\"protocol\":1,\"address\":\"tcp://127.0.0.1:1\"}", null)]
        public void Parse_reads_the_pipe_name_of_a_supported_endpoint(string text, string pipe) {
            var endpoint = EndpointDiscovery.Parse("f", text);
            Assert.Equal(pipe, endpoint.PipeName);
        }

        /// <summary>
        /// Only protocol 1 is read; a missing address, a non-object, or text that does not parse
        /// gives null rather than an exception.
        /// </summary>
        [Theory]
        [InlineData("{\"protocol\":2,\"address\":\"\\\\\\\\.\\\\pipe\\\\a\"}")]
        [InlineData("{\"protocol\":1}")]
        [InlineData("[1]")]
        [InlineData("not json")]
        public void Parse_gives_nothing_for_another_protocol_a_missing_address_or_garbage(string text) {
            Assert.Null(EndpointDiscovery.Parse("f", text));
        }

        [Fact]
        public void FindAll_lists_the_newest_file_first_and_skips_bad_ones() {
            string appData = Path.Combine(Path.GetTempPath(), "rensaren-find-" + Guid.NewGuid().ToString("N"));
            // Candidates lists the paths an endpoint file may take under the folder; the test
            // writes to the first two.
            var files = EndpointDiscovery.Candidates(appData);
            foreach (string file in files) Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(files[0], "{\"protocol\":1,\"address\":\"\\\\\\\\.\\\\pipe\\\\old\"}");
            File.WriteAllText(files[1], "{\"protocol\":1,\"address\":\"\\\\\\\\.\\\\pipe\\\\new\"}");
            // The first file is made an hour older, so FindAll must order by write time, newest
            // first, and not by candidate order.
            File.SetLastWriteTimeUtc(files[0], DateTime.UtcNow.AddHours(-1));
            Assert.Equal(new[] { "new", "old" }, EndpointDiscovery.FindAll(appData).Select(e => e.PipeName));

            // A file that no longer parses is left out rather than reported.
            File.WriteAllText(files[1], "{");
            Assert.Equal(new[] { "old" }, EndpointDiscovery.FindAll(appData).Select(e => e.PipeName));
            Directory.Delete(appData, true);
        }

        private static HubEndpoint Endpoint(string address) { return new HubEndpoint("f", address, null, DateTime.UtcNow); }

        [Fact]
        public void FirstLive_takes_the_first_accepted_and_discards_the_refused_it_held() {
            var discarded = new List<string>();
            // Trace: the tcp endpoint has no pipe name and is never opened; dead opens to null and
            // is passed over; refuses opens but is rejected, so it is held; accepts is returned
            // and the held pipe discarded; later is never opened.
            var endpoints = new[] { Endpoint("tcp://x"), Endpoint(@"\\.\pipe\dead"), Endpoint(@"\\.\pipe\refuses"),
                Endpoint(@"\\.\pipe\accepts"), Endpoint(@"\\.\pipe\later") };
            var opened = new List<string>();

            string live = EndpointDiscovery.FirstLive(endpoints,
                e => { opened.Add(e.PipeName); return e.PipeName == "dead" ? null : e.PipeName; },
                name => name == "accepts", discarded.Add);

            Assert.Equal("accepts", live);
            Assert.Equal(new[] { "dead", "refuses", "accepts" }, opened);
            Assert.Equal(new[] { "refuses" }, discarded);
        }

        [Fact]
        public void FirstLive_with_no_acceptance_keeps_the_first_refusal_and_discards_the_rest() {
            var discarded = new List<string>();
            var endpoints = new[] { Endpoint(@"\\.\pipe\one"), Endpoint(@"\\.\pipe\two"), Endpoint(@"\\.\pipe\three") };

            // Trace: one is refused and held; two and three are refused and discarded because a
            // pipe is already held; one is returned.
            string held = EndpointDiscovery.FirstLive(endpoints, e => e.PipeName, name => false, discarded.Add);

            Assert.Equal("one", held);
            Assert.Equal(new[] { "two", "three" }, discarded);
        }
    }

    public class DocumentTrackerTests {
        private static TrackedDocument Document(object handle, string title) { return new TrackedDocument(handle, title, null, null); }

        [Fact]
        public void Reconcile_reports_opened_closed_and_activated_once_each() {
            object a = new object(), b = new object(), c = new object();
            var tracker = new DocumentTracker();
            // Snapshot keys the documents in list order, so a is 1 and b is 2.
            tracker.Snapshot(new[] { Document(a, "A"), Document(b, "B") }, a);

            // A document opened frontmost is reported as opened and active, not also as activated.
            var changes = tracker.Reconcile(new[] { Document(b, "B"), Document(c, "C") }, c);
            Assert.Equal(new[] { "1" }, changes.Closed);
            Assert.Equal("3", changes.Opened.Single()["key"]);
            Assert.Equal(true, changes.Opened.Single()["active"]);
            Assert.Null(changes.Activated);
            Assert.Same(c, tracker.Find("3"));
            Assert.Null(tracker.Find("1"));

            // b coming to the front is reported once, as an activation of key 2.
            Assert.Equal("2", tracker.Reconcile(new[] { Document(b, "B"), Document(c, "C") }, b).Activated);
            // Nothing in front leaves the active document as it was.
            var quiet = tracker.Reconcile(new[] { Document(b, "B"), Document(c, "C") }, null);
            Assert.Empty(quiet.Opened);
            Assert.Empty(quiet.Closed);
            Assert.Null(quiet.Activated);
        }

        [Fact]
        public void A_new_snapshot_never_reuses_a_key() {
            object a = new object();
            var tracker = new DocumentTracker();
            tracker.Snapshot(new[] { Document(a, "A") }, null);
            // A new snapshot gives the same handle a fresh key 2 and forgets key 1, so a stale key
            // finds nothing.
            var again = tracker.Snapshot(new[] { Document(a, "A") }, a);
            Assert.Equal("2", again.Single()["key"]);
            Assert.Null(tracker.Find("1"));
        }
    }

    public class ModalWindowTests {
        private static WindowInfo Window(int handle, int owner, string cls, string title, bool visible, bool enabled) {
            return new WindowInfo { Handle = (IntPtr)handle, Owner = (IntPtr)owner, ClassName = cls, Title = title, Visible = visible, Enabled = enabled };
        }

        [Theory]
        [InlineData(false, true, "OpusApp", "Сохранить как")]   // a visible dialog over the disabled frame
        [InlineData(true, true, "OpusApp", null)]             // the frame is enabled: not modal
        [InlineData(false, false, "OpusApp", null)]           // the owned window is hidden
        [InlineData(false, true, "XLMAIN", null)]             // another host's frame class
        public void Find_names_a_visible_window_owned_by_the_disabled_frame(bool frameEnabled, bool dialogVisible, string frameClass, string title) {
            // Window 1 is the frame, window 2 an unrelated top-level window, and window 3 a dialog
            // owned by the frame. A title is expected only when the frame has the requested class,
            // is disabled and owns a visible window; each other row breaks one of these
            // conditions.
            var windows = new List<WindowInfo> {
                Window(1, 0, "OpusApp", "Документ1 - Word", true, frameEnabled),
                Window(2, 0, "Other", "Другое окно", true, true),
                Window(3, 1, "#32770", "Сохранить как", dialogVisible, true) };

            Assert.Equal(title, ModalWindow.Find(windows, frameClass));
        }
    }

    public class HubClientTests {
        [Fact]
        public void A_reply_that_does_not_come_in_time_fails_its_task_and_a_hang_up_closes_once() {
            string name = "rensaren-silent-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The server accepts one connection but never writes, so no reply can come.
            using (var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous)) {
                Task waiting = server.WaitForConnectionAsync();
                var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
                pipe.Connect(2000);
                waiting.Wait();
                int closed = 0;
                var client = new HubClient(pipe);
                client.Closed += () => closed++;

                // After 200 ms the hello task fails with a TimeoutException, which Wait wraps in
                // an AggregateException.
                var hello = client.Hello(new Dictionary<string, object>(), TimeSpan.FromMilliseconds(200));
                var error = Assert.Throws<AggregateException>(() => hello.Wait(5000));
                Assert.IsType<TimeoutException>(error.GetBaseException());

                // Disconnecting the server ends the client's stream, which must close the client.
                server.Disconnect();
                // Closed is raised after IsClosed turns true, so the wait is for the event itself.
                for (int i = 0; i < 250 && closed == 0; i++) System.Threading.Thread.Sleep(20);
                // Dispose after the hang-up must not raise Closed a second time, so the count
                // stays at one.
                client.Dispose();
                Assert.True(client.IsClosed);
                Assert.Equal(1, closed);
            }
        }
    }
}

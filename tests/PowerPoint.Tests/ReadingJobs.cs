using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Rensaren.Driver;
using Xunit;

namespace Rensaren.PowerPoint.Tests {
    /// <summary>The reading jobs, each through the add-in as PowerPoint's stand-in loads it.</summary>
    [Collection("PowerPoint")]
    public sealed class ReadingJobs {
        private readonly Office _office;
        public ReadingJobs(Office office) { _office = office; }

        /// <summary>
        /// Converts any numeric reply value to double, so the asserts compare numbers whatever
        /// numeric type the parser produced.
        /// </summary>
        private static double N(object value) { return Convert.ToDouble(value); }

        private static IList<IDictionary<string, object>> Slides(IDictionary<string, object> result) {
            return ((object[])result["slides"]).Cast<IDictionary<string, object>>().ToList();
        }

        [Fact]
        public void LoadsWithItsRibbonAndPublishesAutomation() {
            // Forces the disconnected state first. The expected ribbon then has Connect enabled
            // and Disconnect disabled, and the automation object reports NotConnected.
            _office.Disconnect();
            Assert.Equal(
                "RensarenStatus: \"Rensaren: не подключено\" | Ассистент Rensaren | Не подключено. Нажмите «Подключиться», чтобы ассистент Rensaren видел открытые документы.\n"
                + "RensarenConnect: \"Подключиться\" enabled\n"
                + "RensarenDisconnect: \"Отключиться\" disabled\n",
                _office.Run("ribbon"));
            Assert.Equal("NotConnected", ((IDriverAutomation)_office.StandIn.AutomationObject).State);
        }

        [Fact]
        public void ConnectSaysHelloWithThePresentations() {
            _office.Disconnect();
            _office.Open("quarterly.txt");
            // Counts the hellos sent before connecting, so the test proves a new hello was sent
            // rather than matching one left by an earlier test.
            int hellos = _office.Hub.Received.Count(m => Office.Is(m, "hello"));
            _office.Connect();
            var hello = (IDictionary<string, object>)_office.Hub.Received.Last(m => Office.Is(m, "hello"))["params"];
            Assert.True(_office.Hub.Received.Count(m => Office.Is(m, "hello")) > hellos);
            Assert.Equal("powerpoint-com", ((IDictionary<string, object>)hello["identity"])["type"]);
            var deck = ((object[])hello["documents"]).Cast<IDictionary<string, object>>().Single(d => (string)d["title"] == "quarterly.txt");
            // The quarterly sample has four slides. The hello's metrics must report that count.
            Assert.Equal(4, N(((IDictionary<string, object>)deck["metrics"])["slides"]));
            Assert.Contains("RensarenDisconnect: \"Отключиться\" enabled", _office.Run("ribbon"));
        }

        [Fact]
        public void DisconnectHangsUp() {
            _office.Open("quarterly.txt");
            _office.Connect();
            Assert.Equal("pressed RensarenDisconnect\n", _office.Run("press RensarenDisconnect"));
            Assert.Contains("RensarenConnect: \"Подключиться\" enabled", _office.Run("ribbon"));
            // Once the add-in has hung up, a request gets no reply. Each try waits 1 second, and
            // Until allows up to 10 seconds in total.
            Assert.True(_office.Until(() => _office.Hub.Request("presentation.read", "{\"key\":\"1\"}", TimeSpan.FromSeconds(1)) == null));
        }

        [Fact]
        public void OpenedActivatedAndClosedReachTheHub() {
            _office.Open("quarterly.txt");
            // Closes plain.txt first, so the later open raises a fresh hub.document_opened even if
            // an earlier test left the file open.
            _office.Run("close plain.txt");
            _office.Connect();
            // Takes quarterly's key before plain opens. The activation and close events are then
            // matched by key, not by title.
            string quarterly = _office.Key("quarterly.txt");
            _office.Run("open " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "samples", "plain.txt"));
            Assert.True(_office.Hub.WaitFor(m => Office.Is(m, "hub.document_opened")
                && (string)Office.Param(m, "title") == "plain.txt", TimeSpan.FromSeconds(10)));
            string plain = _office.Key("plain.txt");
            _office.Run("activate quarterly.txt");
            Assert.True(_office.Hub.WaitFor(m => Office.Is(m, "hub.document_activated")
                && (string)Office.Param(m, "key") == quarterly, TimeSpan.FromSeconds(10)));
            _office.Run("close plain.txt");
            Assert.True(_office.Hub.WaitFor(m => Office.Is(m, "hub.document_closed")
                && (string)Office.Param(m, "key") == plain, TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void ForgetsARefusalWhenAPresentationArrives() {
            // Uses a hub that refuses with not_signed_in. After the refusal reaches the ribbon,
            // opening a presentation must reset the status to not connected. The usual hub is
            // restored when WithHub ends.
            _office.WithHub(Office.StartHub(null, "not_signed_in"), () => {
                _office.Run("press RensarenConnect");
                Assert.True(_office.Until(() => _office.Run("ribbon").Contains("\"Rensaren: отказано\" | Ассистент Rensaren | Rensaren не разрешил работу с презентациями PowerPoint: not_signed_in.")));
                _office.Run("close plain.txt");
                _office.Run("open " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "samples", "plain.txt"));
                Assert.Contains("\"Rensaren: не подключено\"", _office.Run("ribbon"));
            });
        }

        [Fact]
        public void ReadGivesAWindowOfSlidesWithWhereToGoOn() {
            _office.Open("quarterly.txt");
            _office.Connect();
            // A 900-character budget holds only the first slide, id 256. The reply points to slide
            // 2 and is not complete.
            var first = _office.Result("presentation.read", "quarterly.txt", ",\"maxChars\":900");
            Assert.Equal(4, N(first["slideCount"]));
            Assert.Equal(new[] { 256d }, Slides(first).Select(s => N(s["slideId"])));
            Assert.Equal(2, N(first["nextSlide"]));
            Assert.Equal(false, first["complete"]);

            // Slide numbers are one-based: from 2 to 3 gives ids 257 and 258. complete is true
            // once the asked range is covered, even though slide 4 was not read.
            var rest = _office.Result("presentation.read", "quarterly.txt", ",\"from\":2,\"to\":3");
            Assert.Equal(new[] { 257d, 258d }, Slides(rest).Select(s => N(s["slideId"])));
            Assert.Equal(true, rest["complete"]);
            // These are the shapes of the second slide in this window (id 258). They hold a table
            // whose row 2, cell 0 is read, a column chart, and a picture with alt text.
            var shapes = ((object[])Slides(rest)[1]["shapes"]).Cast<IDictionary<string, object>>().ToList();
            Assert.Equal("Казань", ((IDictionary<string, object>)((object[])((object[])shapes[1]["table"])[2])[0])["text"]);
            Assert.Equal("column", ((IDictionary<string, object>)shapes[2]["chart"])["type"]);
            Assert.Equal("Карта регионов", shapes[3]["alt"]);
            // The title slide's subtitle keeps its two paragraphs apart with a newline.
            Assert.Equal("Отдел продаж\nАпрель — июнь",
                ((IDictionary<string, object>)((object[])Slides(first)[0]["shapes"])[1])["text"]);
        }

        [Fact]
        public void ReadsTheTemplate() {
            _office.Open("quarterly.txt");
            _office.Connect();
            // The template part gives slide size, masters, theme fonts and colours, and each
            // layout's placeholders in order.
            var template = _office.Result("presentation.read", "quarterly.txt", ",\"part\":\"template\"");
            Assert.Equal(960, N(template["slideWidth"]));
            var master = (IDictionary<string, object>)((object[])template["masters"]).Single();
            Assert.Equal("Office Theme", master["name"]);
            Assert.Equal("Calibri Light", ((IDictionary<string, object>)master["fonts"])["headings"]);
            Assert.Equal("#4472C4", ((IDictionary<string, object>)master["colors"])["accent1"]);
            var layouts = ((object[])master["layouts"]).Cast<IDictionary<string, object>>().ToList();
            Assert.Equal(new[] { "Title Slide", "Title and Content", "Blank" }, layouts.Select(l => (string)l["name"]));
            Assert.Equal("subtitle", ((IDictionary<string, object>)((object[])layouts[0]["placeholders"])[1])["type"]);
        }

        [Fact]
        public void ReadsTheSelection() {
            _office.Open("quarterly.txt");
            _office.Connect();
            _office.Run("activate quarterly.txt");
            _office.Run("view 1");
            // Selects 12 characters from the start of shape 3's text, which is exactly "Отдел
            // продаж". The view is set first so the selection belongs to slide 256.
            _office.Run("select text 3 0 12");
            var selection = _office.Result("presentation.read", "quarterly.txt", ",\"part\":\"selection\"");
            Assert.Equal(256, N(selection["activeSlideId"]));
            Assert.Equal("text", selection["kind"]);
            Assert.Equal(new[] { 3d }, ((object[])selection["shapeIds"]).Select(N));
            Assert.Equal("Отдел продаж", selection["text"]);
            // A slide selection reports slide ids instead of shape ids and text.
            _office.Run("select slides 257 259");
            selection = _office.Result("presentation.read", "quarterly.txt", ",\"part\":\"selection\"");
            Assert.Equal("slides", selection["kind"]);
            Assert.Equal(new[] { 257d, 259d }, ((object[])selection["slideIds"]).Select(N));
        }

        [Fact]
        public void GivesASlideImageOrRefusesAnIdNotThere() {
            _office.Open("quarterly.txt");
            _office.Connect();
            // With slides 960 wide and 540 high, a longest side of 400 gives 400 × 540 / 960 = 225
            // for the height. Both the PNG itself and the reported size must match.
            var image = _office.Result("presentation.image", "quarterly.txt", ",\"slideId\":257,\"maxSide\":400");
            Assert.Equal("image/png", image["mimeType"]);
            using (var png = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)image["data"])))) {
                Assert.Equal(new[] { 400, 225 }, new[] { png.Width, png.Height });
                Assert.Equal(new[] { 400d, 225d }, new[] { N(image["width"]), N(image["height"]) });
            }
            // An unknown slide id comes back as error -32000, with a message telling the caller to
            // read the presentation again.
            var error = (IDictionary<string, object>)_office.Request("presentation.image", "quarterly.txt", ",\"slideId\":999")["error"];
            Assert.Equal(-32000, N(error["code"]));
            Assert.Equal("No slide with id 999. Read the presentation again for current ids", error["message"]);
        }

        [Fact]
        public void RefusesAMethodPowerPointDoesNotServe() {
            _office.Open("quarterly.txt");
            _office.Connect();
            // document.read is not served here. It is refused with -32601, JSON-RPC's
            // method-not-found code.
            var error = (IDictionary<string, object>)_office.Request("document.read", "quarterly.txt")["error"];
            Assert.Equal(-32601, N(error["code"]));
        }
    }
}

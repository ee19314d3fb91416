/*
 * Runs presentation.edit end to end. Each test opens its own numbered copy of the quarterly deck
 * through the shared Office fixture and sends a batch of operations. It then checks the receipt,
 * the next presentation.read, and the shell's printout or undo history. A refused operation leaves
 * the ones before it applied, and the receipt's applied list and failed index both count them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace Rensaren.PowerPoint.Tests {
    /// <summary>The editing jobs: presentation.edit through the add-in as PowerPoint's stand-in loads it.</summary>
    [Collection("PowerPoint")]
    public sealed class EditJobs {
        /// <summary>
        /// Static because xUnit makes a new instance per test; the count names each copy edit-N.txt
        /// so no two tests edit the same deck.
        /// </summary>
        private static int _decks;
        private readonly Office _office;
        public EditJobs(Office office) { _office = office; }

        /// <summary>A fresh copy of the sample deck, open and known to the hub.</summary>
        private string Deck() {
            _office.Connect();
            string name = _office.Open("quarterly.txt", "edit-" + ++_decks + ".txt");
            _office.Key(name);
            return name;
        }

        /// <summary>
        /// Adds the undo label and the operations array to the request that Result sends for the
        /// deck.
        /// </summary>
        private IDictionary<string, object> Edit(string deck, string operations) {
            return _office.Result("presentation.edit", deck, ",\"undoLabel\":\"Правка\",\"operations\":" + operations);
        }

        /// <summary>
        /// Serialized to JSON text so tests can look for fragments of the read.
        /// </summary>
        private string Read(string deck) {
            return _office.Hub.Serialize(_office.Result("presentation.read", deck));
        }

        private static IDictionary<string, object> Failed(IDictionary<string, object> receipt) {
            return (IDictionary<string, object>)receipt["failed"];
        }

        /// <summary>
        /// Expected fragments are written with single quotes, and a leading ! means the text must
        /// be absent. The new slide gets id 260, and deleting slide 259 leaves a count of 3.
        /// </summary>
        [Theory]
        [InlineData("{'op':'add_slide','layout':'Blank','position':1}", "'slides':[{'slideId':260,'index':1,'layout':'Blank'")]
        [InlineData("{'op':'delete_slide','slideId':259}", "'slideCount':3")]
        [InlineData("{'op':'move_slide','slideId':259,'position':1}", "'slides':[{'slideId':259,'index':1")]
        [InlineData("{'op':'set_text','slideId':256,'shapeId':2,'text':'New\\ntitle'}", "'shapeId':2,'name':'Title 1','kind':'placeholder','left':120,'top':88,'width':720,'height':188,'placeholder':'center_title','text':'New\\ntitle'")]
        [InlineData("{'op':'replace_text','slideId':257,'shapeId':3,'quote':'12%','text':'15%'}", "на 15%")]
        [InlineData("{'op':'set_notes','slideId':259,'text':'Thanks'}", "'notes':'Thanks'")]
        [InlineData("{'op':'add_text_box','slideId':259,'left':10,'top':20,'width':200,'height':40,'text':'Box'}", "{'shapeId':3,'name':'TextBox 2','kind':'text_box','left':10,'top':20,'width':200,'height':40,'text':'Box'}")]
        [InlineData("{'op':'add_shape','slideId':259,'kind':'oval','left':1,'top':2,'width':3,'height':4,'text':'O'}", "{'shapeId':3,'name':'AutoShape 2','kind':'shape','left':1,'top':2,'width':3,'height':4,'text':'O'}")]
        [InlineData("{'op':'add_connector','slideId':256,'fromShapeId':2,'toShapeId':3}", "{'shapeId':4,'name':'Connector 3','kind':'line','left':480,'top':276,'width':0,'height':8}")]
        [InlineData("{'op':'place_shape','slideId':259,'shapeId':2,'left':5,'width':50}", "'left':5,'top':100,'width':50,'height':150")]
        [InlineData("{'op':'delete_shape','slideId':258,'shapeId':5}", "!Picture 4")]
        [InlineData("{'op':'add_table','slideId':259,'left':1,'top':2,'width':3,'height':4,'rows':[['a','b'],['c',1]]}", "'table':[[{'text':'a'},{'text':'b'}],[{'text':'c'},{'text':'1'}]]")]
        [InlineData("{'op':'set_table_cell','slideId':258,'shapeId':3,'row':2,'column':1,'text':'Moscow'}", "[{'text':'Moscow'},{'text':'120'}")]
        [InlineData("{'op':'add_picture','slideId':259,'path':'PICTURE','left':1,'top':2}", "{'shapeId':3,'name':'Picture 2','kind':'picture','left':1,'top':2,'width':48,'height':24,'alt':'pic.png'}")]
        public void EachOperationShowsInTheNextRead(string operation, string shown) {
            // Writes a 64 by 32 pixel bitmap at 96 dpi for add_picture; read back it measures 48
            // by 24 points, since 64 / 96 * 72 = 48.
            string picture = Path.Combine(Path.GetTempPath(), "rensaren-ppt-pic", "pic.png");
            Directory.CreateDirectory(Path.GetDirectoryName(picture));
            using (var image = new Bitmap(64, 32)) {
                image.SetResolution(96, 96);
                image.Save(picture);
            }
            string deck = Deck();
            var receipt = Edit(deck, "[" + operation.Replace('\'', '"').Replace("PICTURE", "C:" + picture) + "]");
            Assert.Equal("applied", receipt["status"]);
            string read = Read(deck);
            if (shown.StartsWith("!")) Assert.DoesNotContain(shown.Substring(1), read);
            else Assert.Contains(shown.Replace('\'', '"'), read);
        }

        [Fact]
        public void ABatchIsOneUndoEntry() {
            string deck = Deck();
            // set_text and add_text_box target slide 260, which exists only because add_slide runs
            // first in the same batch. All three become one undo entry, the first line of the
            // history.
            var receipt = Edit(deck, "[{\"op\":\"add_slide\",\"layout\":\"Title and Content\"},"
                + "{\"op\":\"set_text\",\"slideId\":260,\"shapeId\":2,\"text\":\"Plan\"},"
                + "{\"op\":\"add_text_box\",\"slideId\":260,\"left\":1,\"top\":2,\"width\":3,\"height\":4,\"text\":\"Note\"}]");
            Assert.Equal("applied", receipt["status"]);
            Assert.Equal(true, receipt["oneUndoConfirmed"]);
            var applied = ((object[])receipt["applied"]).Cast<IDictionary<string, object>>().ToList();
            Assert.Equal(new[] { "add_slide", "set_text", "add_text_box" }, applied.Select(a => (string)a["op"]));
            // The added text box gets shape id 4, and the history names it TextBox 3.
            Assert.Equal(4, Convert.ToInt32(applied[2]["shapeId"]));
            string undo = _office.Run("history").Split('\n')[0];
            Assert.StartsWith("undo 1: " + deck + ": added slide 260", undo);
            Assert.Contains("added TextBox 3 (shape 4) on slide 260", undo);
            Assert.Contains("\"text\":\"Plan\"", Read(deck));
        }

        /// <summary>
        /// index is the position of the refused operation and also how many operations applied
        /// before it. The repeated-quote case fails at index 1, after set_text at index 0 has
        /// applied, and its status is stopped.
        /// </summary>
        [Theory]
        [InlineData("[{'op':'replace_text','slideId':257,'shapeId':3,'quote':'nowhere','text':'x'}]", "text_mismatch", 0, "The quote is not in the shape's text. Read the slide again")]
        [InlineData("[{'op':'set_text','slideId':257,'shapeId':3,'text':'ab ab'},{'op':'replace_text','slideId':257,'shapeId':3,'quote':'ab','text':'x'}]", "stopped", 1, "The quote stands 2 times in the shape's text; quote more of it")]
        [InlineData("[{'op':'add_picture','slideId':257,'path':'pictures/a.png','left':1,'top':2}]", "invalid_operation", 0, "A picture must be a file on this computer, given by its full path")]
        [InlineData("[{'op':'frob'}]", "invalid_operation", 0, "Unknown operation frob")]
        [InlineData("[]", "invalid_operation", 0, "operations must be a non-empty list")]
        public void RefusesWhatItCannotApply(string operations, string status, int index, string message) {
            string deck = Deck();
            var receipt = Edit(deck, operations.Replace('\'', '"'));
            Assert.Equal(status, receipt["status"]);
            Assert.Equal(index, Convert.ToInt32(Failed(receipt)["index"]));
            Assert.Equal(message, Failed(receipt)["message"]);
            // The applied list holds exactly the operations before the refused one.
            Assert.Equal(index, ((object[])receipt["applied"]).Length);
        }

        [Fact]
        public void AddsAChartWithItsSeries() {
            string deck = Deck();
            var receipt = Edit(deck, "[{\"op\":\"add_chart\",\"slideId\":259,\"chartType\":\"bar\",\"title\":\"Sales\","
                + "\"categories\":[\"Q1\",\"Q2\"],\"series\":[{\"name\":\"North\",\"values\":[1,2]},"
                + "{\"name\":\"South\",\"values\":[3,4]},{\"name\":\"East\",\"values\":[5,6.5]}],"
                + "\"left\":1,\"top\":2,\"width\":300,\"height\":200}]");
            Assert.Equal("applied", receipt["status"]);
            Assert.Contains("\"kind\":\"chart\",\"left\":1,\"top\":2,\"width\":300,\"height\":200,\"chart\":{\"type\":\"bar\",\"title\":\"Sales\"}", Read(deck));
            // Each series is printed by name under its categories, so all three series and the 6.5
            // must come through in order.
            Assert.Contains("    categories: Q1, Q2\n    North: 1, 2\n    South: 3, 4\n    East: 5, 6.5\n", _office.Run("print " + deck));
        }

        [Fact]
        public void RefusesAnOperationTheHubForbids() {
            // WithHub runs the body against a hub that forbids delete_slide; the refusal must
            // leave slide 256 in the deck.
            _office.WithHub(Office.StartHub(new[] { "delete_slide" }), () => {
                string deck = Deck();
                var receipt = Edit(deck, "[{\"op\":\"delete_slide\",\"slideId\":256}]");
                Assert.Equal("forbidden_by_product", receipt["status"]);
                Assert.Equal("delete_slide is forbidden by the product", Failed(receipt)["message"]);
                Assert.Contains("slide 256", _office.Run("print " + deck));
            });
        }
    }
}

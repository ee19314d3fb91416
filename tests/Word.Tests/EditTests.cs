/*
 * Checks document.edit batches, where each operation names a paragraph index and the text it
 * expects there. The driver writes each operation as the assistant's tracked change, comment or
 * export and answers with a receipt. Op and Edit build the JSON for a batch on document key 1, and
 * Result picks one operation's entry from the receipt. The tests compare receipts with the printed
 * document and with document.read. A refused operation must roll the whole batch back, and the
 * person's settings and undo stack must end as they were.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Rensaren.WordDriver.Tests {
    public class EditTests {
        /// <summary>
        /// Paragraphs by index: 0 a heading, 1 the supply sentence, 2 a line holding another
        /// author's insertion, 3 a line with a repeated phrase, 4 a second heading.
        /// </summary>
        internal static readonly string[] Doc = {
            "doc.txt",
            "# Договор\nПоставщик передаёт товар в срок.\nОплата {+Мария|быстро }в течение пяти дней.\nДень за днём, день за днём.\n# Итог\n"
        };

        /// <summary>
        /// Splices values into JSON without escaping, so expected must hold no quote or backslash,
        /// and more is appended as is, so it starts with a comma or is empty. Op("replace_text", 0,
        /// 1, "в срок", "") gives {"op":"replace_text","index":0,"paragraph":1,"expected":"в
        /// срок"}.
        /// </summary>
        internal static string Op(string op, int index, int paragraph, string expected, string more) {
            return "{\"op\":\"" + op + "\",\"index\":" + index + ",\"paragraph\":" + paragraph + ",\"expected\":\"" + expected + "\"" + more + "}";
        }

        internal static IDictionary<string, object> Edit(Session s, params string[] operations) {
            // Always targets key 1, the first document opened, under the undo label Правка, and
            // returns the reply's result member.
            return (IDictionary<string, object>)s.Request("document.edit",
                "{\"key\":\"1\",\"undoLabel\":\"Правка\",\"operations\":[" + string.Join(",", operations) + "]}")["result"];
        }

        internal static IDictionary<string, object> Result(IDictionary<string, object> receipt, int i) {
            return (IDictionary<string, object>)((object[])receipt["results"])[i];
        }

        [Fact]
        public void ReplaceText_IsTheAssistantsTrackedChange() {
            using (var s = new Session(Doc)) {
                s.Connect();
                var receipt = Edit(s, Op("replace_text", 0, 1, "в срок", ",\"replacement\":\"до 1 марта\""));
                Assert.Equal("applied", receipt["status"]);
                // The old words stay as the assistant's deletion followed by its insertion, both
                // under the assistant's author name.
                Assert.Contains("товар {-ИИ-ассистент|в срок}{+ИИ-ассистент|до 1 марта}.", s.Run("print doc.txt"));
            }
        }

        [Fact]
        public void InsertParagraph_PutsATrackedParagraphAfterItsAddress() {
            using (var s = new Session(Doc)) {
                s.Connect();
                var receipt = Edit(s, Op("insert_paragraph", 0, 3, "День за днём, день за днём.", ",\"position\":\"after\",\"text\":\"Товар застрахован.\",\"bold\":true"));
                Assert.Equal("applied", receipt["status"]);
                var lines = s.Run("print doc.txt").Split('\n');
                // It carries the look of the paragraph it follows, not that of the heading after it.
                Assert.Equal("4 (Normal) <b>{+ИИ-ассистент|Товар застрахован.}</b>", lines[4]);
                // The own layer flags the new paragraph, which Summary shows as a colon and the
                // flag after its text.
                Assert.Contains("Товар застрахован.:", ReadingTests.Summary(ReadingTests.Read(s, "{\"key\":\"1\",\"layer\":\"own\"}")));
            }
        }

        [Fact]
        public void AddComment_IsTheAssistantsAndCarriesItsId() {
            using (var s = new Session(Doc)) {
                s.Connect();
                var receipt = Edit(s, Op("add_comment", 0, 1, "в срок", ",\"text\":\"Уточнить дату\""));
                var id = (string)Result(receipt, 0)["id"];
                Assert.StartsWith("_RensarenC", id);
                // The id in the receipt is the same id document.read later reports for the
                // comment.
                Assert.Contains("в срок[ИИ-ассистент: Уточнить дату].", s.Run("print doc.txt"));
                var comment = (IDictionary<string, object>)((object[])ReadingTests.Read(s, "{\"key\":\"1\",\"layer\":\"comments\"}")["comments"])[0];
                Assert.Equal(new object[] { id, "ИИ-ассистент", "в срок" }, new[] { comment["id"], comment["author"], comment["scope"] });
                // Expected text that runs over a comment's mark is refused with its own message.
                var failed = (IDictionary<string, object>)Edit(s, Op("replace_text", 0, 1, "в срок.", ",\"replacement\":\"x\""))["failed"];
                Assert.Equal("a comment's mark stands in the expected text", failed["message"]);
            }
        }

        [Fact]
        public void ExportPdf_WritesTheFirstFreeName() {
            using (var s = new Session(Doc)) {
                s.Connect();
                // A file already holding the plain PDF name pushes the export to the next number,
                // doc (2).pdf, in the same folder.
                File.WriteAllText(Path.Combine(s.Folder, "doc.pdf"), "taken");
                var receipt = Edit(s, "{\"op\":\"export_pdf\",\"index\":0}");
                var path = (string)Result(receipt, 0)["path"];
                Assert.Equal(Path.Combine(s.Folder, "doc (2).pdf"), path);
                Assert.StartsWith("%PDF-", File.ReadAllText(path));
            }
        }

        [Fact]
        public void Batch_AppliesEveryOperationInOrder() {
            using (var s = new Session(Doc)) {
                s.Connect();
                var receipt = Edit(s, Op("format_text", 0, 3, "День за днём", ",\"bold\":true"),
                    Op("replace_text", 1, 1, "в срок", ",\"replacement\":\"вовремя\""),
                    Op("add_comment", 2, 1, "Поставщик", ",\"text\":\"Кто?\""),
                    Op("insert_paragraph", 3, 1, "Поставщик", ",\"position\":\"before\",\"text\":\"Новый.\""));
                Assert.Equal(4, receipt["applied"]);
                Assert.Equal("2 (Normal) Поставщик[ИИ-ассистент: Кто?] передаёт товар {-ИИ-ассистент|в срок}{+ИИ-ассистент|вовремя}.",
                    s.Run("print doc.txt").Split('\n')[2]);
                // Every position in the answer is where document.read finds the change after the batch:
                // the assistant's revisions are the new paragraph, the deletion, the insertion and the bold.
                var own = ((object[])ReadingTests.Read(s, "{\"key\":\"1\",\"layer\":\"revisions\"}")["revisions"])
                    .Cast<IDictionary<string, object>>().Where(r => (string)r["author"] == "ИИ-ассистент").ToList();
                var comment = (IDictionary<string, object>)((object[])ReadingTests.Read(s, "{\"key\":\"1\",\"layer\":\"comments\"}")["comments"])[0];
                // Positions hold after the whole batch: the bold, done first, matches own[3],
                // already shifted by the paragraph inserted after it. The replacement spans from
                // its deletion's start to its insertion's end, and the new paragraph is own[0].
                Assert.Equal(new[] { own[3]["start"], own[3]["end"], own[1]["start"], own[2]["end"], comment["start"], comment["end"], own[0]["start"], own[0]["end"] },
                    Enumerable.Range(0, 4).SelectMany(i => new[] { Result(receipt, i)["start"], Result(receipt, i)["end"] }));
            }
        }

        [Theory]
        [InlineData(1, "нет такого", "expected_text_not_found")]
        [InlineData(3, "за днём", "ambiguous_text")]
        [InlineData(2, "Оплата в течение", "revision_in_the_way")]
        [InlineData(9, "", "document_changed")]
        public void RefusedOperation_RollsTheWholeBatchBack(int paragraph, string expected, string code) {
            using (var s = new Session(Doc)) {
                s.Connect();
                string before = s.Run("print doc.txt");
                var receipt = Edit(s, Op("replace_text", 0, 1, "в срок", ",\"replacement\":\"вовремя\""),
                    Op("replace_text", 1, paragraph, expected, ",\"replacement\":\"x\""));
                Assert.Equal("rolled_back", receipt["status"]);
                var failed = (IDictionary<string, object>)receipt["failed"];
                Assert.Equal(new object[] { 1, code }, new[] { failed["index"], failed["code"] });
                Assert.Equal(before, s.Run("print doc.txt"));
                // The person's own last step is not what the rollback took back.
                Assert.Equal("nothing to undo", s.Run("undo doc.txt"));
            }
        }

        [Fact]
        public void Rollback_OfABatchThatWroteNothing_LeavesTheEditBeforeIt() {
            using (var s = new Session(Doc)) {
                s.Connect();
                Edit(s, Op("replace_text", 0, 1, "в срок", ",\"replacement\":\"вовремя\""));
                string before = s.Run("print doc.txt");
                // Paragraph 0 is already a level-one heading, so the first operation writes
                // nothing. The rollback must still leave the earlier batch's replacement in place.
                var receipt = Edit(s, Op("format_paragraph", 0, 0, "Договор", ",\"style\":\"heading1\""), Op("replace_text", 1, 1, "нет такого", ",\"replacement\":\"x\""));
                Assert.Equal("rolled_back", receipt["status"]);
                Assert.Equal(before, s.Run("print doc.txt"));
            }
        }

        [Fact]
        public void ForbiddenKind_IsRefusedBeforeAnythingRuns() {
            // The hub forbids add_comment, and the check runs on every kind before anything is
            // written, so the allowed replacement at index 0 never appears.
            using (var s = new Session(Doc, forbid: "add_comment")) {
                s.Connect();
                var receipt = Edit(s, Op("replace_text", 0, 1, "в срок", ",\"replacement\":\"x\""), Op("add_comment", 1, 1, "в срок", ",\"text\":\"x\""));
                var failed = (IDictionary<string, object>)receipt["failed"];
                Assert.Equal(new object[] { 1, "forbidden_by_product" }, new[] { failed["index"], failed["code"] });
                Assert.DoesNotContain("ИИ-ассистент", s.Run("print doc.txt"));
            }
        }

        [Fact]
        public void InvalidRequest_IsAnInvalidRequestError() {
            using (var s = new Session(Doc)) {
                s.Connect();
                // An empty operations list with no undo label gets the JSON-RPC invalid request
                // code rather than a receipt.
                var error = (IDictionary<string, object>)s.Request("document.edit", "{\"key\":\"1\",\"operations\":[]}")["error"];
                Assert.Equal(-32600, error["code"]);
            }
        }

        [Fact]
        public void PersonsSettings_AreAsTheyWereAfterTheBatch() {
            using (var s = new Session(Doc)) {
                s.Connect();
                s.Run("user Анна");
                string before = s.Run("settings");
                // The change is written under the assistant's author name, yet the user name and
                // other settings must read the same afterwards.
                Edit(s, Op("replace_text", 0, 1, "в срок", ",\"replacement\":\"вовремя\""));
                Assert.Equal(before, s.Run("settings"));
                Assert.Contains("{+ИИ-ассистент|вовремя}", s.Run("print doc.txt"));
            }
        }

        [Theory]
        [InlineData("ИИ-ассистент", "Анна")]
        [InlineData("Борис", "Борис")]
        public void MarkerOfAWordThatDied_IsPutBackOnTheNextConnect(string current, string after) {
            using (var s = new Session(Doc)) {
                // Only a setting still holding what the dead batch forced on it is put back.
                s.Run("user " + current);
                Directory.CreateDirectory(Edits.MarkerDirectory);
                string marker = Path.Combine(Edits.MarkerDirectory, "bracket-999999.json");
                // The marker claims a batch in progress for process 999999 and records the
                // settings it saved: a user name and screen updating.
                File.WriteAllText(marker, "{\"inProgress\":true,\"pid\":999999,\"startedAt\":\"2026-01-01T00:00:00Z\",\"document\":null,"
                    + "\"settings\":{\"userName\":\"Анна\",\"screenUpdating\":true}}");
                // On Connect, a user name still equal to the assistant's is set back to the saved
                // one, any other name is kept, and the marker is deleted either way.
                s.Connect();
                Assert.StartsWith("user " + after + " ", s.Run("settings"));
                Assert.False(File.Exists(marker));
            }
        }
    }
}

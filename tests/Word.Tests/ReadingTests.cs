/*
 * Checks document.read, document.selection, and how a read treats the person's view settings.
 * Summary flattens a result's lists into one string. Each case compares that string with the
 * entries expected from one strategy, layer, budget or selection.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Rensaren.WordDriver.Tests {
    public class ReadingTests {
        internal static readonly string[] Contract = {
            "contract.txt",
            "= Договор\n# 1. Предмет\nТовар{+Мария|, указанный в спецификации,} передаётся до марта.\n"
            + "Оплата в течение {-Мария|десяти}{+Мария|пяти} дней.\n## 1.1 Сроки\n"
            + "Покупатель платит {!Иван|пеню|Проверить размер} за день.\n"
            + "Срок {+ИИ-ассистент|поставки }{-ИИ-ассистент|доставки }— две недели.\n"
            + "{+ИИ-ассистент|Новый абзац ассистента.}\n| Подписи\n"
        };

        /// <summary>The entries of a read, one line each, in the shape the layer gives them.</summary>
        internal static string Summary(IDictionary<string, object> result) {
            // Each entry becomes whichever of level, type, author, scope, text and own it has,
            // joined by colons, and entries are joined by bars. A revision reads
            // insert:author:text, and a flagged paragraph ends in :True.
            var lines = new List<string>();
            foreach (var list in new[] { "paragraphs", "headings", "revisions", "comments" }) {
                if (!result.ContainsKey(list)) continue;
                foreach (IDictionary<string, object> e in (object[])result[list])
                    lines.Add(string.Join(":", new[] { "level", "type", "author", "scope", "text", "own" }
                        .Where(e.ContainsKey).Select(k => System.Convert.ToString(e[k]))));
            }
            return string.Join("|", lines);
        }

        internal static IDictionary<string, object> Read(Session s, string json) {
            return (IDictionary<string, object>)s.Request("document.read", json)["result"];
        }

        [Theory]
        [InlineData("{\"key\":\"1\"}", "Договор|1. Предмет|Товар передаётся до марта.|Оплата в течение десяти дней.|1.1 Сроки|"
            + "Покупатель платит пеню за день.|Срок доставки — две недели.|Подписи")]
        [InlineData("{\"key\":\"1\",\"strategy\":\"outline\"}", "1:1. Предмет|2:1.1 Сроки")]
        [InlineData("{\"key\":\"1\",\"layer\":\"revisions\"}", "insert:Мария:, указанный в спецификации,|delete:Мария:десяти|insert:Мария:пяти|"
            + "insert:ИИ-ассистент:поставки |delete:ИИ-ассистент:доставки |insert:ИИ-ассистент:Новый абзац ассистента.")]
        [InlineData("{\"key\":\"1\",\"layer\":\"comments\"}", "Иван:пеню:Проверить размер")]
        [InlineData("{\"key\":\"1\",\"layer\":\"own\",\"maxChars\":310}", "Договор|1. Предмет|Товар передаётся до марта.|Оплата в течение десяти дней.|1.1 Сроки|"
            + "Покупатель платит пеню за день.|Срок поставки — две недели.:True|Нов:True")]
        public void Read_GivesEachLayer(string request, string expected) {
            using (var s = new Session(Contract)) {
                s.Connect();
                Assert.Equal(expected, Summary(Read(s, request)));
            }
        }

        [Theory]
        [InlineData(40, "Договор|1. Предме", false)]
        public void Read_KeepsToItsBudget(int maxChars, string start, bool complete) {
            using (var s = new Session(Contract)) {
                s.Connect();
                var result = Read(s, "{\"key\":\"1\",\"maxChars\":" + maxChars + "}");
                // A budget too small for the document stops inside a heading and reports complete
                // as false.
                Assert.StartsWith(start, Summary(result));
                Assert.Equal(complete, result["complete"]);
            }
        }

        [Theory]
        [InlineData(19, 60, "Товар передаёт")]
        [InlineData(19, 19, "")]
        public void Selection_GivesWhatThePersonPointsAt(int start, int end, string text) {
            using (var s = new Session(Contract)) {
                s.Connect();
                // Paragraph 2 starts at 19. The range 19..60 covers Товар, another author's
                // 27-character insertion and 9 more characters. The text leaves the insertion out,
                // giving Товар передаёт, and an empty range gives empty text.
                s.Run("select contract.txt " + start + " " + end);
                var result = (IDictionary<string, object>)s.Request("document.selection", "{\"key\":\"1\"}")["result"];
                Assert.Equal(text, result["text"]);
                Assert.Equal(new object[] { true, start, end }, new[] { result["inMainText"], result["start"], result["end"] });
            }
        }

        [Fact]
        public void PinnedView_ReadsEveryChangeAndPutsThePersonsViewBack() {
            using (var s = new Session(Contract)) {
                s.Connect();
                s.Run("view contract.txt markup off");
                string before = s.Run("view contract.txt reviewer Мария off");
                // The person hid markup and one reviewer, yet the read still shows that reviewer's
                // deletion, reports the view as pinned, and leaves the view as the person set it.
                var result = Read(s, "{\"key\":\"1\"}");
                Assert.Contains("Оплата в течение десяти дней.", Summary(result));
                Assert.Equal(true, result["viewPinned"]);
                Assert.Equal(before, s.Run("view contract.txt"));
            }
        }
    }
}

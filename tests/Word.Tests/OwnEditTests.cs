/*
 * Checks formatting operations and operations on the assistant's own earlier changes. Also checks
 * the order in which OwnTakeBack takes changes back, and FormatCheck's author test. The document
 * places the assistant's insertions and a deletion in paragraphs 2 and 3 beside another author's
 * insertion. Line reads one paragraph of the printed document so results can be compared line by
 * line.
 */
using System.Collections.Generic;
using Rensaren.WordDriver.Core;
using Xunit;

namespace Rensaren.WordDriver.Tests {
    public class OwnEditTests {
        internal static readonly string[] Doc = {
            "doc.txt",
            "# Договор\nПоставщик передаёт товар в срок.\nСрок {+ИИ-ассистент|поставки }{-ИИ-ассистент|доставки }— две недели.\n"
            + "Оплата {+Мария|быстро }в течение {+ИИ-ассистент|пяти }дней.\n## Итог\n"
        };

        private static string Line(Session s, int paragraph) { return s.Run("print doc.txt").Split('\n')[paragraph]; }

        [Fact]
        public void FormatParagraph_SetsAlignmentIndentsSpacingAndStyle() {
            using (var s = new Session(Doc)) {
                s.Connect();
                var receipt = EditTests.Edit(s, EditTests.Op("format_paragraph", 0, 1, "Поставщик передаёт товар в срок.",
                    ",\"style\":\"heading2\",\"alignment\":\"center\",\"leftIndent\":1,\"firstLineIndent\":0.5,\"spaceBefore\":6,\"spaceAfter\":12,\"lineSpacing\":1.5"));
                Assert.Equal("applied", receipt["status"]);
                // Indents are given in centimetres and printed in points: 1 cm shows as 28.3 and
                // 0.5 cm as 14.2. Line spacing 1.5 shows as rule 1 with 18 points, 1.5 times 12,
                // and centre alignment as 1.
                Assert.StartsWith("1 (Heading 2, align 1, left 28.3, first 14.2, space 6/12, lines 1/18) Поставщик", Line(s, 1));
                Assert.Contains("{~ИИ-ассистент|Formatted: Style: Heading 2, Alignment 1", Line(s, 1));
            }
        }

        [Fact]
        public void FormatText_SetsBoldItalicUnderlineOnAPhrase() {
            using (var s = new Session(Doc)) {
                s.Connect();
                EditTests.Edit(s, EditTests.Op("format_text", 0, 1, "в срок", ",\"bold\":true,\"italic\":true,\"underline\":true"));
                // All three properties land in one formatting revision credited to the assistant.
                Assert.Equal("1 (Normal) Поставщик передаёт товар <b><i><u>{~ИИ-ассистент|в срок|Formatted: Font: Bold, Font: Italic, Underline}</u></i></b>.", Line(s, 1));
            }
        }

        [Fact]
        public void RewriteOwn_ReplacesTheAssistantsInsertedText() {
            using (var s = new Session(Doc)) {
                s.Connect();
                var receipt = EditTests.Edit(s, EditTests.Op("rewrite_own", 0, 2, "поставки", ",\"replacement\":\"отгрузки\""));
                Assert.Equal("applied", receipt["status"]);
                // Only the assistant's inserted words change; its deletion beside them stays.
                Assert.Equal("2 (Normal) Срок {+ИИ-ассистент|отгрузки }{-ИИ-ассистент|доставки }— две недели.", Line(s, 2));
            }
        }

        [Fact]
        public void RevokeOwn_TakesTheAssistantsChangeBack() {
            using (var s = new Session(Doc)) {
                s.Connect();
                EditTests.Edit(s, EditTests.Op("revoke_own", 0, 2, "поставки ", ""));
                // Taking back the insertion also restores the assistant's adjacent deletion,
                // leaving untracked text.
                Assert.Equal("2 (Normal) Срок доставки — две недели.", Line(s, 2));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RevokeOwn_TakesAParagraphItInsertedWholeAway(bool last) {
            using (var s = new Session(Doc)) {
                s.Connect();
                string before = s.Run("print doc.txt");
                // last picks the final heading, otherwise paragraph 1. The Replace puts that
                // paragraph's text in as the expected text, and revoking must leave the printed
                // document identical, with no paragraph left over.
                int paragraph = last ? 4 : 1;
                EditTests.Edit(s, EditTests.Op("insert_paragraph", 0, paragraph, "", ",\"position\":\"after\",\"text\":\"Товар застрахован.\"")
                    .Replace("\"expected\":\"\"", "\"expected\":\"" + (last ? "Итог" : "Поставщик передаёт товар в срок.") + "\""));
                Assert.Contains("Товар застрахован.", s.Run("print doc.txt"));
                var receipt = EditTests.Edit(s, EditTests.Op("revoke_own", 0, paragraph + 1, "Товар застрахован.", ""));
                Assert.Equal("applied", receipt["status"]);
                Assert.Equal(before, s.Run("print doc.txt"));
            }
        }

        [Theory]
        [InlineData("rewrite_own", 1, "в срок", ",\"replacement\":\"x\"", "not_own_edit")]
        [InlineData("revoke_own", 3, "Оплата в течение пяти", "", "revision_in_the_way")]
        [InlineData("format_text", 3, "быстро", ",\"bold\":true", "expected_text_not_found")]
        public void NotOwnOrInTheWay_IsRefusedAndTheBatchRolledBack(string op, int paragraph, string expected, string more, string code) {
            using (var s = new Session(Doc)) {
                s.Connect();
                string before = s.Run("print doc.txt");
                var receipt = EditTests.Edit(s, EditTests.Op("format_text", 0, 1, "товар", ",\"bold\":true"),
                    EditTests.Op(op, 1, paragraph, expected, more));
                Assert.Equal("rolled_back", receipt["status"]);
                Assert.Equal(code, ((IDictionary<string, object>)receipt["failed"])["code"]);
                Assert.Equal(before, s.Run("print doc.txt"));
            }
        }

        [Theory]
        [InlineData(10, "delete", 4, "insert", -1)]
        [InlineData(4, "insert", 4, "delete", -1)]
        public void TakeBack_GoesFromTheEndAndInsertionsFirst(int startA, string kindA, int startB, string kindB, int sign) {
            // A negative sign puts the first change earlier: a deletion at 10 goes before an
            // insertion at 4, and at equal starts the insertion goes first.
            Assert.Equal(sign, System.Math.Sign(OwnTakeBack.Order(startA, kindA, startB, kindB)));
        }

        [Fact]
        public void FormattingFoldedIntoAnotherAuthorsChange_IsWrongAuthor() {
            var before = new List<RevisionFact> { new RevisionFact("Мария", true, 5, 10, "Formatted: Font: Italic") };
            var after = new List<RevisionFact> { new RevisionFact("Мария", true, 5, 10, "Formatted: Font: Italic, Font: Bold") };
            // The range already has another author's formatting revision, and the bold only
            // extends that revision's description, so the check reports wrong_author instead of
            // accepting it.
            Assert.Equal("wrong_author", FormatCheck.Verify(before, after, 5, 10, true, true, "ИИ-ассистент").Code);
        }
    }
}

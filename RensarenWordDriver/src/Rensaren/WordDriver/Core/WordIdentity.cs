/*
 * Holds one shared, fixed identity for the Word driver: a frame class constant and a
 * DriverIdentity built from fixed strings, that constant and the names of its read, edit and
 * export abilities.
 */
using System.Collections.Generic;
using Rensaren.Driver.Core;

namespace Rensaren.WordDriver.Core {
  public static class WordIdentity {
    /// <summary>
    /// Also passed into Driver below, so both always carry the same value.
    /// </summary>
    public const string FrameClass = "OpusApp";

    public static readonly DriverIdentity Driver = new DriverIdentity(
      "word-com",
      "document",
      "Word",
      FrameClass,
      "документами Word",
      new List<object> {
        "read.text", "read.outline", "read.revisions", "read.comments", "selection", "edit.replace_text",
        "edit.insert_paragraph", "edit.add_comment", "edit.format_paragraph", "edit.format_text", "export.pdf",
        "read.own", "edit.rewrite_own", "edit.revoke_own"
      }
    );
  }
}

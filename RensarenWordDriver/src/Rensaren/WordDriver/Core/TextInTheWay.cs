using Rensaren.Driver.Core;

namespace Rensaren.WordDriver.Core {
  /// <summary>
  /// Whether a fact on a word counts as someone else's mark: any change that is not formatting does,
  /// and formatting does when it is signed by another author than the assistant.
  /// </summary>
  public static class TextInTheWay {
    /// <summary>
    /// Text changes count whatever their author, even the assistant's own; only the assistant's own
    /// formatting is let through.
    /// </summary>
    public static bool Counts(bool formatting, string author, string assistant) {
      return !formatting || author != assistant;
    }
  }
}

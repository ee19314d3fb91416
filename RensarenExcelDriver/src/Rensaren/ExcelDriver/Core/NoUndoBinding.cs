namespace Rensaren.ExcelDriver.Core {
    /// An undo binding that does nothing when a batch is applied or taken back.
    public sealed class NoUndoBinding : IUndoBinding {
        public void Applied(string label) {
        }

        public void TakenBack() {
        }
    }
}

namespace Rensaren.ExcelDriver.Core {
    /// Detected by HRESULT rather than by message text, which is localized.
    public static class ExcelBusy {
        private const int CallRejected = unchecked((int)0x80010001);
        private const int RetryLater = unchecked((int)0x8001010A);
        private const int Ignored = unchecked((int)0x800AC472);

        public static bool IsBusy(int hresult) {
            // Each code means Excel is busy, for example in cell edit mode, and the call can be
            // tried again later.
            return hresult == CallRejected || hresult == RetryLater || hresult == Ignored;
        }
    }
}

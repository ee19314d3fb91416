using System.Collections.Generic;
using Rensaren.Driver.Core;

namespace Rensaren.ExcelDriver.Core {
    /// Excel's answer about itself, beside Word's and PowerPoint's.
    public static class ExcelIdentity {
        /// <summary>
        /// This is the Win32 class name of Excel's main window.
        /// </summary>
        public const string FrameClass = "XLMAIN";

        public static readonly DriverIdentity Driver = new DriverIdentity(
            "excel-com", "workbook", "Excel", FrameClass, "книгами Excel",
            new List<object> { "workbook.read", "workbook.edit" });
    }
}

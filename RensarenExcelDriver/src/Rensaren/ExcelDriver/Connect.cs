using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using Rensaren.Driver;
using Rensaren.ExcelDriver.Core;

namespace Rensaren.ExcelDriver {
    /// <summary>
    /// The add-in as Excel loads it: Excel creates this class by its ProgId, connects it, asks it
    /// for its ribbon and calls the ribbon's callbacks on it by name.
    /// </summary>
    [ComVisible(true)]
    [Guid("5B8E2F1A-3C47-4D96-A0E2-7F1C9B4D6E21")]
    [ProgId("Rensaren.ExcelDriver")]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class Connect : IDTExtensibility2, IRibbonExtensibility, IExcelRibbonCallbacks {
        /// <summary>The name the ribbon XML is embedded under.</summary>
        private const string RibbonResource = "Rensaren.ExcelDriver.Ribbon.xml";

        /// <summary>The caption of the add-in's questions and notices.</summary>
        private const string Caption = "Rensaren";

        private AddInShell _shell;
        private ExcelHost _host;
        private IRibbonUI _ribbon;

        public void OnConnection(object application, ConnectMode connectMode, object addInInstance, ref Array custom) {
            var excel = (Excel.Application)application;
            _host = new ExcelHost(excel, new RibbonRefresh(this));
            _shell = new AddInShell(typeof(Connect).Assembly, RibbonResource);
            _shell.Connect(_host, addInInstance);
            _host.Attach(_shell.Connection);
            // Undo follows the active workbook's history, so the ribbon is read again when another
            // workbook comes to the front.
            excel.WorkbookActivate += delegate(Excel.Workbook book) { Invalidate(); };
        }

        public void OnDisconnection(DisconnectMode removeMode, ref Array custom) {
            if (_shell != null) _shell.Disconnect();
        }

        public void OnAddInsUpdate(ref Array custom) {
        }

        public void OnStartupComplete(ref Array custom) {
        }

        public void OnBeginShutdown(ref Array custom) {
            if (_shell != null) _shell.BeginShutdown();
        }

        public string GetCustomUI(string ribbonId) {
            return _shell.CustomUI();
        }

        public void Ribbon_Load(object ribbon) {
            _shell.RibbonLoaded(ribbon);
            _ribbon = ribbon as IRibbonUI;
        }

        public string GetStatusLabel(IRibbonControl control) { return _shell.StatusLabel(); }

        public string GetStatusScreentip(IRibbonControl control) { return AddInShell.StatusScreentip; }

        public string GetStatusSupertip(IRibbonControl control) { return _shell.StatusSupertip(); }

        public bool GetConnectEnabled(IRibbonControl control) { return _shell.ConnectEnabled(); }

        public bool GetDisconnectEnabled(IRibbonControl control) { return _shell.DisconnectEnabled(); }

        public void OnConnect(IRibbonControl control) { _shell.PressConnect(); }

        public void OnDisconnect(IRibbonControl control) { _shell.PressDisconnect(); }

        public bool GetUndoEnabled(IRibbonControl control) {
            var edits = _host.ActiveEdits();
            return edits != null && edits.History.Count > 0;
        }

        public string GetUndoSupertip(IRibbonControl control) {
            var edits = _host.ActiveEdits();
            var next = edits == null ? null : edits.History.Describe() as IDictionary<string, object>;
            if (next == null) return UndoMessages.UndoNothing;
            return string.Format(UndoMessages.UndoNext, next["label"], next["batches"]);
        }

        /// <summary>
        /// Takes back the active workbook's last batch. Cells changed since it was applied are
        /// overwritten only when the person says yes.
        /// </summary>
        public void OnUndo(IRibbonControl control) {
            var edits = _host.ActiveEdits();
            if (edits == null) return;
            var outcome = edits.Runner.Undo(false);
            if ((string)outcome["status"] == "conflict") {
                if (MessageBox.Show(UndoMessages.UndoConflict, Caption, MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning) != DialogResult.Yes) return;
                outcome = edits.Runner.Undo(true);
            }
            if ((string)outcome["status"] == "partly_undone")
                MessageBox.Show(UndoMessages.UndoPartly, Caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Selects what the last batch changed, on the sheet of its first change; the cells it
        /// changed on other sheets are not shown at once.
        /// </summary>
        public void OnShowEdit(IRibbonControl control) {
            var edits = _host.ActiveEdits();
            var last = edits == null ? null : edits.History.Last;
            if (last == null) return;
            string sheetName = null;
            var ranges = new List<string>();
            foreach (IDictionary<string, object> change in last.Changed) {
                var name = (string)change["sheet"];
                if (sheetName == null) sheetName = name;
                if (string.Equals(name, sheetName, StringComparison.OrdinalIgnoreCase) && change["range"] != null)
                    ranges.Add((string)change["range"]);
            }
            var sheet = ExcelSheet.Named(edits.Book, sheetName);
            if (sheet == null) return;
            sheet.Sheet.Activate();
            if (ranges.Count == 0) return;
            try {
                sheet.Sheet.Range[string.Join(",", ranges)].Select();
            } catch (COMException) {
                // Excel takes an address of at most 255 characters; past that the first range
                // alone is shown.
                sheet.Sheet.Range[ranges[0]].Select();
            }
        }

        private void Invalidate() {
            try { if (_ribbon != null) _ribbon.Invalidate(); }
            catch (COMException) { }
        }

        /// <summary>Reads the ribbon again when a batch is applied or taken back, so Undo follows the history.</summary>
        private sealed class RibbonRefresh : IUndoBinding {
            private readonly Connect _addIn;

            public RibbonRefresh(Connect addIn) {
                _addIn = addIn;
            }

            public void Applied(string label) {
                _addIn.Invalidate();
            }

            public void TakenBack() {
                _addIn.Invalidate();
            }
        }
    }
}

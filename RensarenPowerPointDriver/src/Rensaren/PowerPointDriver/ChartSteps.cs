using System;
using Microsoft.Office.Interop.PowerPoint;
using Rensaren.PowerPointDriver.Core;

namespace Rensaren.PowerPointDriver {
    /// <summary>
    /// ChartBuilder's steps on a slide: the chart shape, and the workbook behind it, which is an
    /// Excel object reached late-bound, since the add-in is not built against Excel.
    /// </summary>
    internal sealed class ChartSteps : IChartSteps {
        private readonly Slide _slide;
        private readonly float _left, _top, _width, _height;
        private object _book;
        private object _sheet;

        public ChartSteps(Slide slide, float left, float top, float width, float height) {
            _slide = slide;
            _left = left;
            _top = top;
            _width = width;
            _height = height;
        }

        /// <summary>The chart's shape once Create has made it.</summary>
        public Shape Shape { get; private set; }

        public void Create(int chartType) {
            // Style -1 is the chart type's own default look.
            Shape = _slide.Shapes.AddChart2(-1, chartType, _left, _top, _width, _height, true);
        }

        public string OpenBook() {
            ChartData data = Shape.Chart.ChartData;
            // The workbook exists only once the data is activated.
            data.Activate();
            _book = data.Workbook;
            _sheet = Late.Get(Late.Get(_book, "Worksheets"), "Item", 1);
            return (string)Late.Get(_sheet, "Name");
        }

        public void ClearSheet() {
            // The sample data a new chart comes with would otherwise stay beside the request's.
            Late.Call(Late.Get(_sheet, "Cells"), "Clear");
        }

        public void WriteCell(int row, int column, object value) {
            Late.Set(Late.Get(Late.Get(_sheet, "Cells"), "Item", row, column), "Value2", value);
        }

        public void SetSource(string source) {
            // Series in columns (xlColumns, 2), as ChartBuilder writes them.
            Shape.Chart.SetSourceData(source, 2);
        }

        public void SetTitle(string title) {
            Shape.Chart.HasTitle = true;
            Shape.Chart.ChartTitle.Text = title;
        }

        public void CloseBook() {
            // A book never opened has nothing to close.
            if (_book != null) Late.Call(_book, "Close");
        }

        public void RemoveChart() {
            Shape.Delete();
        }
    }
}

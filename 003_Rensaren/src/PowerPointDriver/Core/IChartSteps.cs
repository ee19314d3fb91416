using System.Collections.Concurrent;

namespace Rensaren.PowerPointDriver.Core
{
    /// <summary>
    /// The chart steps open a data book, fill and bind it, then close it; RemoveChart lets a failed
    /// build be taken back out.
    /// </summary>
    public interface IChartSteps
    {
        void Create(int chartType);

        string OpenBook();

        void ClearSheet();

        void WriteCell(int row, int column, object value);

        /// <summary>
        /// The range string must name the cells already filled by WriteCell.
        /// </summary>
        void SetSource(string range);

        void SetTitle(string title);

        void CloseBook();

        void RemoveChart();
    }
}

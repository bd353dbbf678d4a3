// Stand-in for Excel's interop assembly: no Excel runs. A workbook keeps its one sheet's cells in memory and
// SaveAs writes them as tab-separated text, one line a row, so a run leaves a readable file.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        public Workbooks Workbooks { get; } = new Workbooks();

        /// <summary>
        /// Quit does nothing here; in Excel it closes the Excel application.
        /// </summary>
        public void Quit()
        {
        }
    }

    public class Workbooks
    {
        public Workbook Add()
        {
            return new Workbook();
        }
    }

    public class Workbook
    {
        private readonly Worksheet sheet = new Worksheet();

        public Sheets Worksheets => new Sheets(sheet);

        public void SaveAs(object Filename)
        {
            var text = new StringBuilder();
            int rows = sheet.Cells.Values.Keys.Select(cell => cell.Key).DefaultIfEmpty().Max();
            int columns = sheet.Cells.Values.Keys.Select(cell => cell.Value).DefaultIfEmpty().Max();
            for (int row = 1; row <= rows; row++)
            {
                for (int column = 1; column <= columns; column++)
                {
                    sheet.Cells.Values.TryGetValue(new KeyValuePair<int, int>(row, column), out object value);
                    text.Append(column > 1 ? "\t" : "").Append(value);
                }
                text.AppendLine();
            }
            File.WriteAllText((string)Filename, text.ToString(), Encoding.UTF8);
        }

        public void Close()
        {
        }
    }

    public class Sheets
    {
        private readonly Worksheet sheet;

        internal Sheets(Worksheet sheet)
        {
            this.sheet = sheet;
        }

        /// <summary>Sheets count from 1; a new workbook holds one.</summary>
        public object this[object Index] => (int)Index == 1 ? sheet : throw new System.ArgumentOutOfRangeException(nameof(Index));
    }

    public class Worksheet
    {
        public Range Cells { get; } = new Range();
    }

    public class Range
    {
        internal readonly Dictionary<KeyValuePair<int, int>, object> Values = new Dictionary<KeyValuePair<int, int>, object>();

        public object this[object RowIndex, object ColumnIndex]
        {
            // Cells only takes assignment and stores the raw value; in Excel, Cells[row, column]
            // also reads back as a Range object.
            set => Values[new KeyValuePair<int, int>((int)RowIndex, (int)ColumnIndex)] = value;
        }
    }
}

// Stand-in for ExcelDataReader.DataSet, the DataSet extension of ExcelDataReader, which no
// registry here serves (ExcelDataReader itself comes from NuGet). It reads every sheet of an
// IExcelDataReader into a DataTable named after the sheet, with the members the parts call.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace ExcelDataReader
{
    /// <summary>How AsDataSet reads the workbook.</summary>
    public class ExcelDataSetConfiguration
    {
        /// <summary>Columns whose values share one type get that type; others are object.</summary>
        public bool UseColumnDataType { get; set; } = true;

        /// <summary>Takes a sheet (reader, sheet index) when it returns true.</summary>
        public Func<IExcelDataReader, int, bool> FilterSheet { get; set; }

        /// <summary>How each sheet's table is read.</summary>
        public Func<IExcelDataReader, ExcelDataTableConfiguration> ConfigureDataTable { get; set; }
    }

    /// <summary>How one sheet becomes a table.</summary>
    public class ExcelDataTableConfiguration
    {
        /// <summary>Names a column that has no header text: the prefix and the column's index.</summary>
        public string EmptyColumnNamePrefix { get; set; } = "Column";

        /// <summary>The sheet's first row names the columns.</summary>
        public bool UseHeaderRow { get; set; } = false;

        /// <summary>Takes a data row when it returns true.</summary>
        public Func<IExcelDataReader, bool> FilterRow { get; set; }

        /// <summary>Takes a column (reader, column index) when it returns true.</summary>
        public Func<IExcelDataReader, int, bool> FilterColumn { get; set; }
    }

    public static class ExcelDataReaderExtensions
    {
        /// <summary>
        /// Reads the sheets from the reader's current one to the last, each into a table named after
        /// it. Blank rows are kept only when a row with a value follows them.
        /// </summary>
        public static DataSet AsDataSet(this IExcelDataReader self_, ExcelDataSetConfiguration configuration_ = null)
        {
            var config = configuration_ ?? new ExcelDataSetConfiguration();
            var ds = new DataSet();
            int sheet = 0;
            do
            {
                if (config.FilterSheet == null || config.FilterSheet(self_, sheet))
                {
                    var tableConfig = config.ConfigureDataTable?.Invoke(self_) ?? new ExcelDataTableConfiguration();
                    ds.Tables.Add(AsDataTable(self_, config.UseColumnDataType, tableConfig));
                }
                sheet++;
            }
            while (self_.NextResult());
            return ds;
        }

        private static DataTable AsDataTable(IExcelDataReader reader_, bool useColumnDataType_, ExcelDataTableConfiguration config_)
        {
            var table = new DataTable(reader_.Name);
            var columns = new List<int>();
            var names = new List<string>();
            bool first = true;
            var rows = new List<object[]>();
            int blank = 0;
            while (reader_.Read())
            {
                if (first)
                {
                    first = false;
                    for (int i = 0; i < reader_.FieldCount; i++)
                    {
                        if (config_.FilterColumn != null && !config_.FilterColumn(reader_, i))
                            continue;
                        string name = config_.UseHeaderRow ? Convert.ToString(reader_.GetValue(i)) : null;
                        if (string.IsNullOrEmpty(name))
                            name = config_.EmptyColumnNamePrefix + i;
                        string unique = name;
                        for (int n = 1; names.Contains(unique); n++)
                            unique = name + "_" + n;
                        columns.Add(i);
                        names.Add(unique);
                    }
                    if (config_.UseHeaderRow)
                        continue;
                }
                if (config_.FilterRow != null && !config_.FilterRow(reader_))
                    continue;
                var values = columns.Select(i => i < reader_.FieldCount ? reader_.GetValue(i) : null).ToArray();
                if (values.All(v => v == null || v is string s && s.Length == 0))
                {
                    blank++;
                    continue;
                }
                for (; blank > 0; blank--)
                    rows.Add(new object[columns.Count]);
                rows.Add(values);
            }
            for (int c = 0; c < columns.Count; c++)
            {
                var types = rows.Select(r => r[c]).Where(v => v != null).Select(v => v.GetType()).Distinct().ToList();
                table.Columns.Add(names[c], useColumnDataType_ && types.Count == 1 ? types[0] : typeof(object));
            }
            foreach (var r in rows)
                table.Rows.Add(r.Select(v => v ?? DBNull.Value).ToArray());
            return table;
        }
    }
}

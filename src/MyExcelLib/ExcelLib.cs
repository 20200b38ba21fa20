using System;
using System.IO;
using ExcelDataReader;

namespace MyExcelLib
{
    public static class ExcelLib
    {
        /// <summary>
        /// ExcelDataReader's reader for the file's kind, told by its extension: .csv text, .xls
        /// the binary workbook, anything else the Open XML workbook.
        /// </summary>
        public static IExcelDataReader CreateReader(Stream stream, string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".csv":
                    return ExcelReaderFactory.CreateCsvReader(stream);
                case ".xls":
                    return ExcelReaderFactory.CreateBinaryReader(stream);
                default:
                    return ExcelReaderFactory.CreateOpenXmlReader(stream);
            }
        }

        /// <summary>
        /// The column of the current (header) row that holds the name, else the one given.
        /// </summary>
        public static int Col(this IExcelDataReader reader, string name, int def)
        {
            for (int i = 0; i < reader.FieldCount; ++i)
                if (!string.IsNullOrEmpty(name) && string.Equals(Convert.ToString(reader.GetValue(i)), name, StringComparison.OrdinalIgnoreCase))
                    return i;
            return def;
        }

        /// <summary>
        /// The cell's text in the current row; empty for an empty cell or a column past the row.
        /// </summary>
        public static string GetColValue(this IExcelDataReader reader, int col)
        {
            return col < reader.FieldCount ? Convert.ToString(reader.GetValue(col)) ?? string.Empty : string.Empty;
        }
    }
}

// Replacement for the package ExcelDataReader.DataSet (its AsDataSet extension method), which the
// package registry here does not serve.
using System.Data;

namespace ExcelDataReader
{
    public static class ExcelDataReaderExtensions
    {
        /// <summary>
        /// One DataTable per sheet, every row a DataRow (the first row too, no header), columns as
        /// wide as the widest row, empty cells DBNull.
        /// </summary>
        public static DataSet AsDataSet(this IExcelDataReader reader)
        {
            DataSet result = new DataSet();
            do
            {
                DataTable table = result.Tables.Add(reader.Name);
                while (reader.Read())
                {
                    while (table.Columns.Count < reader.FieldCount)
                    {
                        table.Columns.Add(null, typeof(object));
                    }
                    object[] values = new object[reader.FieldCount];
                    for (int i = 0; i < values.Length; i++)
                    {
                        values[i] = reader.GetValue(i);
                    }
                    table.Rows.Add(values);
                }
            }
            while (reader.NextResult());
            return result;
        }
    }
}

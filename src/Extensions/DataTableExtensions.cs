using System;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;

namespace TELTATRO.SqlKit.Extensions
{
    /// <summary>
    /// Provides extension methods for the DataTable class.
    /// </summary>
    public static class DataTableExtensions
    {
        /// <summary>
        /// Loads a <see cref="DataTable"/> from an <see cref="IDataReader"/>, adding a column
        /// for each column name and data type of the reader's schema, without constraints.
        /// </summary>
        /// <param name="table">An object to extend.</param>
        /// <param name="reader">A  <see cref="IDataReader"/> to load the table from.</param>
        public static void LoadWithoutConstraints(this DataTable table, IDataReader reader)
        {
            DataTable schemaTable = reader.GetSchemaTable();
            if (schemaTable == null)
            {
                throw new InvalidOperationException("Reader does not provide schema information.");
            }

            foreach (DataRow row in schemaTable.Rows)
            {
                table.Columns.Add(new DataColumn((string)row["ColumnName"], (Type)row["DataType"]));
            }

            while (reader.Read())
            {
                // A fresh array per row, because the table keeps the values passed in.
                object[] values = new object[reader.FieldCount];
                reader.GetValues(values);
                table.Rows.Add(values);
            }
        }
    }
}

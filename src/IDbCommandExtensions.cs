using System.Data;
using System.Data.Common;

using TELTATRO.SqlKit.Extensions;

namespace TELTATRO.SqlKit
{
    public static class IDbCommandExtensions
    {
        public static DataTable ExecuteDataTable(this IDbCommand command, string tableName = null)
        {
            // A null table name gives the DataTable its default empty name.
            var dataTable = new DataTable(tableName);
            
            // Ensure we check for DataAdapter support across different providers
            if (command is DbCommand sqlCommand)
            {
                // The provider factory is looked up from the command's connection, so the command
                // must have one set; a provider without a factory falls back to the reader below.
                using (var dataAdapter = DbProviderFactories.GetFactory(sqlCommand.Connection)?.CreateDataAdapter())
                {
                    if (dataAdapter != null)
                    {
                        dataAdapter.SelectCommand = sqlCommand;
                        dataAdapter.Fill(dataTable);
                        return dataTable;
                    }
                }
            }

            // Fallback: Use ExecuteReader() to populate the DataTable manually
            using (var reader = command.ExecuteReader())
            {
                // Populate the DataTable without defining constraints or key column.
                dataTable.LoadWithoutConstraints(reader);
                return dataTable;
            }
        }
    }
}

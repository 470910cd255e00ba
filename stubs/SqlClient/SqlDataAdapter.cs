// Stand-in for System.Data.SqlClient against SQL Server LocalDB, which exists only on Windows.
// Reads through System.Data.SQLite's adapter from the database's SQLite file.
using System.Data.SQLite;

namespace System.Data.SqlClient
{
	public sealed class SqlDataAdapter : IDisposable
	{
		private readonly SQLiteDataAdapter adapter;

		public SqlDataAdapter(string selectCommandText, SqlConnection selectConnection)
		{
			adapter = new SQLiteDataAdapter(SqlCommand.Rewrite(selectCommandText), selectConnection.Inner);
		}

		public DataTable[] FillSchema(DataSet dataSet, SchemaType schemaType, string srcTable)
		{
			return adapter.FillSchema(dataSet, schemaType, srcTable);
		}

		public int Fill(DataSet dataSet, string srcTable)
		{
			return adapter.Fill(dataSet, srcTable);
		}

		public void Dispose()
		{
			adapter.Dispose();
		}
	}
}

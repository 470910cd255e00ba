// Stand-in for System.Data.SqlClient against SQL Server LocalDB, which exists only on Windows.
// Writes a DataTable's rows into a table of the database's SQLite file.
using System.Collections.Generic;
using System.Data.SQLite;

namespace System.Data.SqlClient
{
	public enum SqlBulkCopyOptions
	{
		/// <summary>The values given for identity columns are kept; this stand-in always keeps them.</summary>
		KeepIdentity = 1
	}

	public sealed class SqlBulkCopy : IDisposable
	{
		private readonly SqlConnection connection;

		public SqlBulkCopy(string connectionString, SqlBulkCopyOptions copyOptions)
		{
			connection = new SqlConnection(connectionString);
		}

		public string DestinationTableName { get; set; }

		/// <summary>
		/// Writes the rows that are not deleted, all or none. With no column mappings, the source's
		/// columns go to the destination's columns by position.
		/// </summary>
		public void WriteToServer(DataTable table)
		{
			if (connection.Inner == null)
				connection.Open();
			SQLiteConnection conn = connection.Inner;
			var columns = new List<string>();
			var values = new List<string>();
			using (var command = new SQLiteCommand(String.Format("SELECT * FROM {0} LIMIT 0", DestinationTableName), conn))
			using (SQLiteDataReader reader = command.ExecuteReader())
			{
				if (table.Columns.Count > reader.FieldCount)
					throw new InvalidOperationException("The given ColumnMapping does not match up with any column in the source or destination.");
				for (int i = 0; i < table.Columns.Count; ++i)
				{
					columns.Add("[" + reader.GetName(i) + "]");
					values.Add("@p" + i);
				}
			}

			string insert = String.Format("INSERT INTO {0} ({1}) VALUES ({2})", DestinationTableName, String.Join(", ", columns), String.Join(", ", values));
			using (SQLiteTransaction transaction = conn.BeginTransaction())
			using (var command = new SQLiteCommand(insert, conn, transaction))
			{
				foreach (string value in values)
					command.Parameters.Add(new SQLiteParameter(value));
				foreach (DataRow row in table.Rows)
				{
					if (row.RowState == DataRowState.Deleted)
						continue;
					for (int i = 0; i < values.Count; ++i)
						command.Parameters[i].Value = row[i];
					command.ExecuteNonQuery();
				}
				transaction.Commit();
			}
		}

		public void Dispose()
		{
			connection.Dispose();
		}
	}
}

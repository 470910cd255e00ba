// Stand-in for System.Data.SqlClient against SQL Server LocalDB, which exists only on Windows.
// A database file is a SQLite file here, at the path SQL Server would use; System.Data.SQLite does
// the work. The instance's list of attached databases lives as long as the process.
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;

namespace System.Data.SqlClient
{
	/// <summary>
	/// A connection to the LocalDB instance: to master, to an attached database by its Initial Catalog,
	/// or to a database file that AttachDBFileName attaches under that name.
	/// </summary>
	public sealed class SqlConnection : IDisposable
	{
		private static readonly Dictionary<string, string> attached = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private readonly string database;
		private readonly string attachFile;

		public SqlConnection(string connectionString)
		{
			var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
			database = builder.TryGetValue("Initial Catalog", out object name) ? (string)name : "master";
			attachFile = builder.TryGetValue("AttachDBFileName", out object file) ? (string)file : null;
		}

		/// <summary>The SQLite connection to the database's file, while open.</summary>
		internal SQLiteConnection Inner { get; private set; }

		public void Open()
		{
			string file;
			lock (attached)
			{
				if (attachFile != null)
				{
					if (!File.Exists(attachFile))
						throw new InvalidOperationException(String.Format("Unable to open the physical file \"{0}\".", attachFile));
					attached[database] = attachFile;
				}
				if (!attached.TryGetValue(database, out file))
				{
					if (!String.Equals(database, "master", StringComparison.OrdinalIgnoreCase))
						throw new InvalidOperationException(String.Format("Cannot open database \"{0}\" requested by the login.", database));
					file = ":memory:";
				}
			}
			// SQL Server checks foreign keys on every change.
			Inner = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = file, ForeignKeys = true }.ConnectionString);
			Inner.Open();
		}

		public void Close()
		{
			if (Inner != null)
				Inner.Dispose();
			Inner = null;
		}

		public void Dispose()
		{
			Close();
		}

		public SqlCommand CreateCommand()
		{
			return new SqlCommand(null, this);
		}

		public static void ClearPool(SqlConnection connection)
		{
			if (connection.Inner != null)
				SQLiteConnection.ClearPool(connection.Inner);
		}

		/// <summary>The "Tables" collection: a row for each table of the database.</summary>
		public DataTable GetSchema(string collectionName)
		{
			if (collectionName != "Tables")
				throw new NotSupportedException(String.Format("The requested collection ({0}) is not defined.", collectionName));
			var tables = new DataTable(collectionName);
			foreach (string column in new[] { "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "TABLE_TYPE" })
				tables.Columns.Add(column);
			using (var command = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite!_%' ESCAPE '!' ORDER BY name", Inner))
			using (SQLiteDataReader reader = command.ExecuteReader())
			{
				while (reader.Read())
					tables.Rows.Add(database, "dbo", reader.GetString(0), "BASE TABLE");
			}
			return tables;
		}

		#region the instance's databases
		internal static void CreateDatabase(string name, string file)
		{
			lock (attached)
			{
				if (attached.ContainsKey(name))
					throw new InvalidOperationException(String.Format("Database '{0}' already exists. Choose a different database name.", name));
				if (File.Exists(file))
					throw new InvalidOperationException(String.Format("Cannot create file '{0}' because it already exists.", file));
				SQLiteConnection.CreateFile(file);
				attached[name] = file;
			}
		}

		internal static void RequireAttached(string name)
		{
			lock (attached)
			{
				if (!attached.ContainsKey(name))
					throw new InvalidOperationException(String.Format("Database '{0}' does not exist. Make sure that the name is entered correctly.", name));
			}
		}

		internal static void Detach(string name)
		{
			lock (attached)
			{
				RequireAttached(name);
				attached.Remove(name);
			}
		}
		#endregion
	}
}

// Stand-in for System.Data.SqlClient against SQL Server LocalDB, which exists only on Windows.
// Runs T-SQL batches: the statements that manage databases are kept by SqlConnection's list of
// attached databases; the rest run in the database's SQLite file, with the T-SQL forms that
// SQLServerConverter writes and SQLite lacks rewritten.
using System.Data.Common;
using System.Data.SQLite;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Data.SqlClient
{
	public sealed class SqlCommand : DbCommand
	{
		private const RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
		private static readonly Regex createDatabase = new Regex(@"^CREATE DATABASE \[(.+?)\] ON \(NAME = N'.*', FILENAME = '(.*)'\)$", options);
		private static readonly Regex alterDatabase = new Regex(@"^ALTER DATABASE \[(.+?)\] ", options);
		private static readonly Regex detachDatabase = new Regex(@"^EXEC (master\.)?dbo\.sp_detach_db @dbname = N'(.*)'$", options);
		private static readonly Regex addDefault = new Regex(@"^ALTER TABLE (\[.+?\]|\S+) ADD CONSTRAINT \[[^\]]*\]\s+DEFAULT \((.*)\) FOR \[(.+)\]$", options);
		private static readonly Regex addForeignKey = new Regex(@"^ALTER TABLE (\[.+?\]) WITH CHECK ADD (CONSTRAINT\s*\[[^\]]*\] FOREIGN KEY\s*\(\[.+?\]\) REFERENCES\s*\[.+?\] \(\[.+?\]\))$", options);
		private static readonly Regex createTableHead = new Regex(@"^CREATE TABLE\s+(\[[^\]]*\]|""[^""]*""|\S+)\s*", options);
		private static readonly Regex unsupported = new Regex(@"\(max\)|\[dbo\]\.|\s+IDENTITY\(\s*-?\d+\s*,\s*-?\d+\s*\)", options);

		private readonly SqlConnection connection;

		public SqlCommand(string cmdText, SqlConnection connection)
		{
			CommandText = cmdText;
			this.connection = connection;
		}

		public override string CommandText { get; set; }

		public override int ExecuteNonQuery()
		{
			int rows = 0;
			foreach (string statement in Split(Rewrite(CommandText)))
				rows += Execute(statement);
			return rows;
		}

		/// <summary>
		/// Drops what SQLite can't read: the length (max), the [dbo]. schema, and IDENTITY(seed, step),
		/// whose column takes the values given to it.
		/// </summary>
		internal static string Rewrite(string sql)
		{
			return unsupported.Replace(sql, "");
		}

		/// <summary>Splits a batch at the semicolons that stand outside quotes and brackets.</summary>
		private static string[] Split(string batch)
		{
			var statements = new System.Collections.Generic.List<string>();
			var current = new StringBuilder();
			char close = '\0';
			foreach (char c in batch)
			{
				if (close != '\0')
				{
					if (c == close)
						close = '\0';
				}
				else if (c == '\'')
					close = '\'';
				else if (c == '[')
					close = ']';
				else if (c == ';')
				{
					statements.Add(current.ToString().Trim());
					current.Clear();
					continue;
				}
				current.Append(c);
			}
			statements.Add(current.ToString().Trim());
			return statements.FindAll(s => s.Length > 0).ToArray();
		}

		private int Execute(string statement)
		{
			Match m;
			if ((m = createDatabase.Match(statement)).Success)
				SqlConnection.CreateDatabase(m.Groups[1].Value, m.Groups[2].Value.Replace("''", "'"));
			else if ((m = alterDatabase.Match(statement)).Success)
				SqlConnection.RequireAttached(m.Groups[1].Value);
			else if ((m = detachDatabase.Match(statement)).Success)
				SqlConnection.Detach(m.Groups[2].Value);
			else if ((m = addDefault.Match(statement)).Success)
				AddDefault(m.Groups[1].Value.Trim('[', ']'), m.Groups[2].Value, m.Groups[3].Value);
			else if ((m = addForeignKey.Match(statement)).Success)
				AddForeignKey(m.Groups[1].Value.Trim('[', ']'), m.Groups[2].Value);
			else
			{
				using (var command = new SQLiteCommand(statement, connection.Inner))
					return command.ExecuteNonQuery();
			}
			return 0;
		}

		#region constraints on an existing table
		/// <summary>Gives column a default value; value is evaluated first, so that one SQL Server rejects fails here too.</summary>
		private void AddDefault(string table, string value, string column)
		{
			using (var command = new SQLiteCommand("SELECT (" + value + ")", connection.Inner))
				command.ExecuteScalar();
			var definition = new Regex(@"(\n\t" + Regex.Escape("[" + column + "]") + @"[^\n]*?)(,?\n)");
			RebuildTable(table, body =>
			{
				if (!definition.IsMatch(body))
					throw new InvalidOperationException(String.Format("Invalid column name '{0}'.", column));
				return definition.Replace(body, d => d.Groups[1].Value + " DEFAULT (" + value + ")" + d.Groups[2].Value, 1);
			});
		}

		/// <summary>Adds a foreign key; as WITH CHECK on SQL Server, it fails when a row of table breaks it.</summary>
		private void AddForeignKey(string table, string constraint)
		{
			RebuildTable(table, body => body.Substring(0, body.LastIndexOf(')')).TrimEnd() + ",\n\t" + constraint + "\n)", conn =>
			{
				using (var command = new SQLiteCommand("SELECT COUNT(*) FROM pragma_foreign_key_check(@table)", conn))
				{
					command.Parameters.AddWithValue("@table", table);
					if (Convert.ToInt64(command.ExecuteScalar()) > 0)
						throw new InvalidOperationException(String.Format("The ALTER TABLE statement conflicted with the FOREIGN KEY constraint in table \"{0}\".", table));
				}
			});
		}

		/// <summary>
		/// SQLite can't add a constraint to an existing table: it is made anew from its CREATE TABLE
		/// text, with the part after the name changed by alter, and its rows are copied over; a check
		/// that throws leaves the table as it was.
		/// </summary>
		private void RebuildTable(string table, Func<string, string> alter, Action<SQLiteConnection> check = null)
		{
			SQLiteConnection conn = connection.Inner;
			string sql;
			using (var command = new SQLiteCommand("SELECT sql FROM sqlite_master WHERE type = 'table' AND name = @table", conn))
			{
				command.Parameters.AddWithValue("@table", table);
				sql = command.ExecuteScalar() as string;
			}
			if (sql == null)
				throw new InvalidOperationException(String.Format("Cannot find the object \"{0}\" because it does not exist.", table));
			string copy = "[" + table + "_rebuilt]";
			string body = alter(sql.Substring(createTableHead.Match(sql).Length));
			Run(conn, "PRAGMA foreign_keys = OFF");
			try
			{
				using (SQLiteTransaction transaction = conn.BeginTransaction())
				{
					Run(conn, "CREATE TABLE " + copy + " " + body);
					Run(conn, String.Format("INSERT INTO {0} SELECT * FROM [{1}]", copy, table));
					Run(conn, String.Format("DROP TABLE [{0}]", table));
					Run(conn, String.Format("ALTER TABLE {0} RENAME TO [{1}]", copy, table));
					if (check != null)
						check(conn);
					transaction.Commit();
				}
			}
			finally
			{
				Run(conn, "PRAGMA foreign_keys = ON");
			}
		}

		private static void Run(SQLiteConnection conn, string sql)
		{
			using (var command = new SQLiteCommand(sql, conn))
				command.ExecuteNonQuery();
		}
		#endregion

		#region DbCommand members that the project doesn't call
		public override int CommandTimeout { get; set; }
		public override CommandType CommandType { get; set; }
		public override bool DesignTimeVisible { get; set; }
		public override UpdateRowSource UpdatedRowSource { get; set; }
		protected override DbConnection DbConnection { get; set; }
		protected override DbParameterCollection DbParameterCollection => throw new NotSupportedException();
		protected override DbTransaction DbTransaction { get; set; }
		public override void Cancel() => throw new NotSupportedException();
		public override object ExecuteScalar() => throw new NotSupportedException();
		public override void Prepare() => throw new NotSupportedException();
		protected override DbParameter CreateDbParameter() => throw new NotSupportedException();
		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => throw new NotSupportedException();
		#endregion
	}
}

/*
 * Turns a DataSet into a SQL Server database file. createDbFile creates the file under the
 * DataSet's name and leaves it detached, createTable runs a script built from each DataTable's
 * schema, importData bulk-copies rows, addRelations adds foreign keys and detachDatabase releases
 * the file. createTable, importData and addRelations connect through connectionString, which
 * attaches the file at DatabasePath, so createDbFile has to succeed first. Rejected table and
 * relation statements are logged rather than thrown.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Text;

namespace MdbConverter
{
	public class SQLServerConverter : DbConverter
	{
		public static readonly string defaultSQLServer = "(LocalDB)\\AdvanceSteel2027";
		private static string connectionStringNoDb = @"Data Source=" + defaultSQLServer + @";Initial Catalog=master;Integrated Security=True";
		/// <summary>
		/// {0} is the catalog name and {1} the file path; the file is attached on open, which is
		/// how the detached file from CreateDatabase is reached later.
		/// </summary>
		internal static string connectionStringWithDb = @"Data Source=" + defaultSQLServer + @";AttachDBFileName={1};Initial Catalog={0};Integrated Security=True;";
		private string connectionString;

		public SQLServerConverter(string _dbPath, DataSet _sourceDataset)
			: base(_dbPath, _sourceDataset)
		{
			connectionString = string.Format(connectionStringWithDb, SourceDatabase.DataSetName , DatabasePath); 
		}

		public override bool createDbFile()
		{
			return CreateDatabase(SourceDatabase.DataSetName, DatabasePath);
		}

		public override bool createTable(DataTable table)
		{
			string statement = GetCreateTableSql(table);
			using (SqlConnection conn = new SqlConnection(connectionString))
			{
				conn.Open();
				SqlCommand command = new SqlCommand(statement, conn);
				// Only the statement is guarded: a failure to open the connection propagates,
				// while a rejected statement is logged and becomes false.
				try
				{
					command.ExecuteNonQuery();
				}
				catch (Exception ex)
				{
					Program.logMessage(String.Format("Exception:{0} while executing statement <{1}>", ex.Message, statement));
					return false;
				}
			}
			return true;
		}

		public override void importData(DataTable table)
		{
			// KeepIdentity writes the source identity values as they are instead of letting the
			// server number the rows.
			using (var bulkCopy = new SqlBulkCopy(connectionString, SqlBulkCopyOptions.KeepIdentity))
			{
				bulkCopy.DestinationTableName = "[" + table.TableName + @"]";
				bulkCopy.WriteToServer(table);
			}
		}

		private bool CreateDatabase(string dbName, string dbFileName)
		{
			try
			{
				using (SqlConnection conn = new SqlConnection(connectionStringNoDb))
				{
					conn.Open();
					DbCommand command = conn.CreateCommand();
					// Any database already registered under this name is detached first; the
					// result is ignored because a missing database only makes it return false.
					DetachDatabase(dbName);
					command.CommandText = String.Format("CREATE DATABASE [{0}] ON (NAME = N'{0}', FILENAME = '{1}')"
															, dbName, dbFileName == null ? null : dbFileName.Replace("'", "''"));
					command.ExecuteNonQuery();
				}

				var statement = String.Format("ALTER DATABASE [{0}] SET COMPATIBILITY_LEVEL = 150", dbName);
				try
				{
					// Connects with the new file attached; a failure here is only logged, and the
					// database keeps its default compatibility level.
					using (SqlConnection conn = new SqlConnection((string.Format(connectionStringWithDb, dbName, dbFileName))))
					{
						conn.Open();
						var compatibilityCommand = conn.CreateCommand();
						compatibilityCommand.CommandText = statement;
						compatibilityCommand.ExecuteNonQuery();
					}
				}
				catch (Exception ex)
				{
					Program.logMessage(String.Format("Exception:{0} while executing statement <{1}>", ex.Message, statement));
				}

				// Detaching frees the file for later AttachDBFileName connections; success is
				// judged only by the file existing on disk.
				DetachDatabase(dbName);
				if (File.Exists(dbFileName))
					return true;
				return false;
			}
			catch
			{
				throw;
			}
		}

		private bool DetachDatabase(string dbName)
		{
			try
			{
				using (SqlConnection conn = new SqlConnection(connectionStringNoDb))
				{
					conn.Open();
					SqlConnection.ClearPool(conn);
					DbCommand command = conn.CreateCommand();
					// SINGLE_USER WITH ROLLBACK IMMEDIATE ends other sessions, such as a pooled one, so
					// OFFLINE does not wait and sp_detach_db, which fails while users are connected, runs.
					command.CommandText = string.Format("ALTER DATABASE [{0}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE;" +
														"\nALTER DATABASE [{0}] SET OFFLINE;" +
														"\nEXEC dbo.sp_detach_db @dbname = N'{0}'", dbName);
					command.ExecuteNonQuery();
					return true;
				}
			}
			catch
			{
				// Any failure, including a database that does not exist, is swallowed and reported
				// as false.
				return false;
			}
		}

		/// <summary>
		/// Builds one CREATE TABLE script from the column schema, followed by separate ALTER TABLE
		/// statements for column defaults. For example, table T with an auto-increment Int32 Id
		/// (seed 1, step 1, not null, primary key) and a String Name of MaxLength 50 defaulting to
		/// x yields [Id] int IDENTITY(1,1) NOT NULL, [Name] nvarchar(50), CONSTRAINT [PK_T] PRIMARY
		/// KEY ([Id]), then ADD CONSTRAINT [DF_T_Name] DEFAULT ('x') FOR [Name].
		/// </summary>
		public static string GetCreateTableSql(DataTable table)
		{
			var statement = new StringBuilder();

			var constrainsStatements = new StringBuilder();

			statement.AppendFormat("CREATE TABLE [{0}] (", table.TableName);
			for (int i = 0; i < table.Columns.Count; ++i)
			{
				// isStandardType marks numeric types whose default is written unquoted;
				// buildDefaultStatement is cleared for datetime, which gets no default constraint.
				bool isStandardType = false;
				bool buildDefaultStatement = true;
				statement.AppendFormat("\n\t[{0}]", table.Columns[i].ColumnName);
				switch (table.Columns[i].DataType.ToString().ToUpper())
				{
					case "SYSTEM.INT16":
						statement.Append(" smallint");
						isStandardType = true;
						break;
					case "SYSTEM.INT32":
						statement.Append(" int");
						isStandardType = true;
						break;
					case "SYSTEM.INT64":
						statement.Append(" bigint");
						isStandardType = true;
						break;
					case "SYSTEM.STRING":
						// A MaxLength of -1 (unlimited) or above 255 becomes nvarchar(max); e.g.
						// 300 gives max, 80 gives nvarchar(80).
						statement.AppendFormat(" nvarchar({0})", (table.Columns[i].MaxLength == -1) || (table.Columns[i].MaxLength > 255) ? "max" : table.Columns[i].MaxLength.ToString());
						break;
					case "SYSTEM.SINGLE":
						statement.Append(" real");
						isStandardType = true;
						break;
					case "SYSTEM.DOUBLE":
						statement.Append(" float");
						isStandardType = true;
						break;
					case "SYSTEM.DECIMAL":
						statement.AppendFormat(" decimal(18, 6)");
						isStandardType = true;
						break;
					case "SYSTEM.DATETIME":
						statement.Append(" datetime");
						buildDefaultStatement = false;
						break;
					case "SYSTEM.BOOLEAN":
						statement.Append(" bit");
						break;
					case "SYSTEM.BYTE":
						statement.Append(" tinyint");
						break;
					default:
						statement.AppendFormat(" nvarchar({0})", (table.Columns[i].MaxLength == -1) || (table.Columns[i].MaxLength > 255) ? "max" : table.Columns[i].MaxLength.ToString());
						break;
				}

				if (table.Columns[i].AutoIncrement)
				{
					statement.AppendFormat(" IDENTITY({0},{1})", table.Columns[i].AutoIncrementSeed, table.Columns[i].AutoIncrementStep);
				}
				else
				{
					if (!(table.Columns[i].DefaultValue is DBNull))
					{
						if (buildDefaultStatement)
						{
							if (isStandardType)
							{
								// The default text is written in the invariant culture, so a real
								// default keeps its decimal point.
								constrainsStatements.AppendFormat("\nALTER TABLE [{0}] ADD CONSTRAINT [DF_{0}_{1}]  DEFAULT ({2}) FOR [{1}];"
									, table.TableName, table.Columns[i].ColumnName, Convert.ToString(table.Columns[i].DefaultValue, CultureInfo.InvariantCulture));
							}
							else
							{
								// Text, boolean and byte defaults are quoted with embedded quotes
								// doubled, e.g. O'Neil becomes 'O''Neil'.
								constrainsStatements.AppendFormat("\nALTER TABLE [{0}] ADD CONSTRAINT [DF_{0}_{1}]  DEFAULT ('{2}') FOR [{1}];"
								, table.TableName, table.Columns[i].ColumnName, Convert.ToString(table.Columns[i].DefaultValue)?.Replace("'", "''"));
							}
						}
					}
				}
				if (!table.Columns[i].AllowDBNull)
					statement.Append(" NOT NULL");
				if (table.Columns[i].Unique)
					statement.Append(" UNIQUE");

				// Every column ends with a comma: it is kept as the separator before the primary
				// key clause, or removed below when there is none.
				statement.Append(",");
			}

			if (table.PrimaryKey.Length > 0)
			{
				StringBuilder primaryKeys = new StringBuilder();
				primaryKeys.AppendFormat("\n\tCONSTRAINT [PK_{0}] PRIMARY KEY (", table.TableName);
				for (int i = 0; i < table.PrimaryKey.Length; ++i)
				{
					primaryKeys.AppendFormat("[{0}],", table.PrimaryKey[i].ColumnName);
				}
				primaryKeys.Remove(primaryKeys.Length - 1, 1);
				primaryKeys.Append(")");
				statement.Append(primaryKeys);
			}
			else
			{
				statement.Remove(statement.Length - 1, 1);
			}

			statement.AppendFormat("\n);\n{0}", constrainsStatements.ToString());
			return statement.ToString();
		}

		public override void addRelations()
		{
			DataTable dt = getRelationsTable();
			if (dt.Columns.Count == 0) return;

			DataRow[] foundRows = dt.Select("[TypeProperty]='Relations'");

			string statement;
			using (SqlConnection conn = new SqlConnection(connectionString))
			{
				conn.Open();
				statement = string.Empty;
				foreach (var dr in foundRows)
				{
					// Rows pointing to another database are skipped, as are rows missing a table,
					// column, target table or target column, and tables whose name starts with
					// INFOMAP in any case; the as string casts turn DBNull into null, which counts
					// as missing.
					if (string.IsNullOrWhiteSpace(dr["ReferToDb"] as string))
					{
						var tableName = (dr["TableName"] as string);
						var referToTable = (dr["ReferToTable"] as string);
						if (!string.IsNullOrWhiteSpace(tableName) && !string.IsNullOrWhiteSpace((dr["ColumnName"] as string)) &&
							!string.IsNullOrWhiteSpace(referToTable) && !string.IsNullOrWhiteSpace((dr["ReferToBindedColumn"] as string)) &&
							!tableName.StartsWith(@"INFOMAP", StringComparison.InvariantCultureIgnoreCase))
						{
							// Brackets at both ends of the target name are trimmed so the template
							// does not double them, e.g. [Parts] becomes Parts.
							referToTable = referToTable.TrimStart(new char[1] { '[' });
							referToTable = referToTable.TrimEnd(new char[1] { ']' });
							string template = @"ALTER TABLE [dbo].[{0}] WITH CHECK ADD CONSTRAINT[FK_dbo.{0}_{3}_dbo.{1}_{2}] FOREIGN KEY([{3}]) REFERENCES[dbo].[{1}] ([{2}])";
							// For table Orders, column PartId, target Parts and target column Id
							// this gives constraint FK_dbo.Orders_PartId_dbo.Parts_Id, FOREIGN
							// KEY([PartId]) REFERENCES [dbo].[Parts] ([Id]).
							statement = string.Format(template, tableName, referToTable, (dr["ReferToBindedColumn"] as string), (dr["ColumnName"] as string));
							var command = new SqlCommand(statement, conn);
							try
							{
								command.ExecuteNonQuery();
							}
							catch (Exception ex)
							{
								Program.logMessage(String.Format("Exception:{0} while executing statement <{1}>", ex.Message, statement));
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Detaches the database named after the DataSet through master; unlike DetachDatabase it
		/// skips the OFFLINE step and lets any exception reach the caller.
		/// </summary>
		public override void detachDatabase()
		{
			try
			{
				using (SqlConnection conn = new SqlConnection(connectionStringNoDb))
				{
					conn.Open();
					DbCommand command = conn.CreateCommand();
					command.CommandText = String.Format("ALTER DATABASE [{0}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE;" +
														"\nEXEC master.dbo.sp_detach_db @dbname = N'{0}'", SourceDatabase.DataSetName);
					command.ExecuteNonQuery();
				}
			}
			catch
			{
				throw;
			}
		}
	}
}

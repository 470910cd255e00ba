using System;
using System.Data;
using System.Data.SqlClient;

namespace MdbConverter
{
    /// <summary>
    /// Class to read from a SQL Server database file (.mdf), attached to the LocalDB instance that the SQL Server output uses.
    /// </summary>
    class SqlServerReader : DbReaderBase
    {
        #region [Constructors]
        /// <summary>
        /// Constructor with the file path to the database.
        /// </summary>
        /// <param name="_mdfPath">File path to the SQL Server database file</param>
        /// <param name="_skipObsolete">Ignore obsolete data if true</param>
        public SqlServerReader(String _mdfPath, Boolean _skipObsolete) : base(_mdfPath, _skipObsolete)
        {
        }
        #endregion

        #region [Public Methods]
        /// <summary>
        /// Fills the dataset with the user tables of the attached database file.
        /// </summary>
        protected override void FillDataset()
        {
            // The file is attached under the DataSet's name, as SQLServerConverter names the databases it writes.
            using (SqlConnection conn = new SqlConnection(String.Format(SQLServerConverter.connectionStringWithDb, ds.DataSetName, dbPath)))
            {
                conn.Open();
                foreach (DataRow dr in conn.GetSchema("Tables").Select("TABLE_TYPE = 'BASE TABLE'"))
                {
                    String tableName = (String)dr["TABLE_NAME"];
                    if (this.isSystemTable(tableName) || this.isObsoleteTable(tableName))
                        continue;

                    using (SqlDataAdapter da = new SqlDataAdapter(String.Format("SELECT * FROM [{0}]", tableName), conn))
                    {
                        da.FillSchema(this.ds, SchemaType.Source, tableName);
                        try
                        {
                            da.Fill(this.ds, tableName);
                        }
                        catch (ConstraintException cex)
                        {
                            Program.logMessage(cex.Message);
                        }
                    }
                }
            }

            if (skipObsolete)
                this.ExcludeObsoleteData();
        }
        #endregion
    }
}

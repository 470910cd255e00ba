using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;

namespace MdbConverter
{
    /// <summary>
    /// Class to read from Microsoft Acess Databases containing MIP, and produce same-structured database tables from it.
    /// </summary>
    class MdbReader : DbReaderBase
    {
        #region [Constructors]
        /// <summary>
        /// Constructor with the file path to the database.
        /// </summary>
        /// <param name="_mdbPath">File path to the Access Database with MIP</param>
        /// <param name="_skipObsolete">Ignore obsolete data if true</param>
        public MdbReader(String _mdbPath, Boolean _skipObsolete) : base (_mdbPath, _skipObsolete)
        {
        }
        #endregion

        #region [Public Methods]

        /// <summary>
        /// Fills the dataset with the data from the ODBC database connection.
        /// </summary>
        protected override void FillDataset()
        {
            /*
            * Step One: Get the List of Tables
            * There are many exceptions from the rule that are hard coded here until each of them can be applied by a generic method
            * If the tablename in the list is no exception means it is a table of the database. Let's fill it!
            */
            foreach (String tableName in GetTableNameList())
            {
                // Create a format string out of the name, because apparently tables that have more than one underscore in the name need to be bracketed.
                String query = string.Format("SELECT * FROM [{0}]", tableName);
                // Every table uses the one pooled connection for dbPath. It is opened while the
                // table list is read.
                using (OdbcDataAdapter da = new OdbcDataAdapter(query, ConnectionManager.Instance.getOpenConnection(dbPath)))
                {
                    // fill the table structure into the DataSet
                    da.FillSchema(this.ds, System.Data.SchemaType.Source, tableName);

                    // apply schema exceptions (i.e. fix invalid structures)
                    ApplyTableStructureExceptions(this.ds.Tables[tableName]);

                    // then Fill the data
                    try
                    {
                        // Fill runs after FillSchema and the structure fix, so the added key and
                        // the relaxed NOT NULL rule are enforced while rows load.
                        da.Fill(this.ds, tableName);
                    }
                    catch (ConstraintException cex)
                    {
                        // On a constraint violation the message is logged and the table keeps its
                        // schema in the dataset. Reading continues with the next table.
                        Program.logMessage(cex.Message);
                        continue;
                    }
                }
            }

            // Obsolete rows are filtered only after all tables are loaded.
            if (skipObsolete)
                this.ExcludeObsoleteData();
        }

        /// <summary>
        /// Fix known source schema defects for specific tables.
        /// The RUS AngleSuppEl table is missing a primary key and also has a NOT NULL
        /// constraint on an optional column in the original Access export.
        /// </summary>
        /// <param name="table">Table loaded from ODBC schema discovery</param>
        private void ApplyTableStructureExceptions(DataTable table)
        {
            // This is null when FillSchema added no table under the queried name.
            if (table == null)
                return;

            // This is an exact, case-sensitive match on the table name.
            if (table.TableName == "RUS_AngleSuppEl")
            {
                DataColumn keyColumn = table.Columns["KEY"];
                DataColumn countryStandardColumn = table.Columns["Country/Standard"];

                if (keyColumn != null)
                {
                    // With KEY as primary key, duplicate KEY values in the data make Fill throw
                    // ConstraintException. A missing column is simply skipped.
                    table.PrimaryKey = new DataColumn[] { keyColumn };
                }

                if (countryStandardColumn != null)
                {
                    // This lets rows with a null Country/Standard load without a constraint error.
                    countryStandardColumn.AllowDBNull = true;
                }
            }
        }
        #endregion

        #region [Private Methods]
        /// <summary>
        /// Get a List of Tablenames that exist in the open database
        /// </summary>
        /// <returns>A Stringlist containing table names.</returns>
        private List<String> GetTableNameList()
        {
            List<string> tableNames = new List<string>();
             
            // Columns are: TABLE_CAT, TABLE_SCHEM, TABLE_NAME, TABLE_TYPE
            foreach (DataRow dr in ConnectionManager.Instance.getOpenConnection(dbPath).GetSchema("Tables").Rows)
            {
                // The cast requires TABLE_NAME to be a non-null string; a DBNull value throws
                // here.
                string tableName = (string)dr["TABLE_NAME"];
    
                // add to the resultset if this is neither a system table nor an obsolete table that is to be skipped
                if (!this.isSystemTable(tableName) && ! this.isObsoleteTable(tableName))
                {
                    tableNames.Add(tableName);
                }
            }

            return tableNames;
        }

        #endregion
    }
}

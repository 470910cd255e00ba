using System;
using System.Data;
using System.IO;

namespace MdbConverter
{
    abstract class DbReaderBase : IDbReader, IDisposable
    {
        // FIELD DECLARATION..
        protected String dbPath;
        protected DataSet ds;
        protected Boolean skipObsolete;
        private Boolean isDisposed;

        #region [Constructors]
        /// <summary>
        /// The DataSet takes its name from the file name without extension, e.g. "C:\data\Net.mdb"
        /// gives "Net".
        /// </summary>
        public DbReaderBase(String _dbPath, Boolean _skipObsolete)
        {
            dbPath = _dbPath;
            skipObsolete = _skipObsolete;
            // the default value of ds is set in this contructor.
            ds = new DataSet(Path.GetFileNameWithoutExtension(dbPath));
        }
        #endregion

        #region [Public Methods]
        /// <summary>
        /// Return the dataset that might have been filled by FillDataset.
        /// </summary>
        /// <returns>The DataSet that might or might not be filled, depending on the process flow, eg. after method call FillDataSet has been executed or not.</returns>
        public DataSet GetDataset()
        {
            //if the dataset has not been filled yet, do it now
            if (ds.Tables.Count == 0)
            {
                // An empty table collection is the only sign of "not filled". If FillDataset adds
                // no tables, every call runs it again.
                FillDataset();
            }

            return ds;
        }
        #endregion

        #region [Protected Methods]
        protected Boolean isObsoleteTable(String tableName)
        {
            // When skipObsolete is false, no table counts as obsolete. The prefix ignores case,
            // e.g. "ZZZOBSOLETE_Old" matches.
            return skipObsolete && tableName.StartsWith("zzzObsolete", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Tests for all tablenames that start with MSys or INFOMAPPING.
        /// </summary>
        /// <param name="tableName">Name of the Table</param>
        /// <returns>True if the table is a system table.</returns>
        protected Boolean isSystemTable(String tableName)
        {
            // "MSys" must match with exact case, while INFOMAPPING matches in any case.
            return tableName.StartsWith("MSys") || tableName.StartsWith("INFOMAPPING", StringComparison.InvariantCultureIgnoreCase);
        }
        /// <summary>
        /// Filter table contents after load to exclude obsolete records, i.e. rows whose
        /// RunName or StandardName (or TableName in ProfileMasterTable) starts with zzzObsolete.
        /// </summary>
        protected void ExcludeObsoleteData()
        {
            foreach (DataTable table in ds.Tables)
            {
                // Only string-typed columns are filtered, because the LIKE expression is meant for
                // text.
                if (table.Columns.Contains("RunName") && table.Columns["RunName"].DataType.ToString() == "System.String")
                {
                    // Select returns an array, so removing rows does not disturb this loop. Remove
                    // drops the rows outright instead of marking them deleted.
                    foreach (DataRow row in table.Select("RunName LIKE 'zzzObsolete%'"))
                    {
                        table.Rows.Remove(row);
                    }
                }

                // A row already removed by the RunName filter is not found again here.
                if (table.Columns.Contains("StandardName") && table.Columns["StandardName"].DataType.ToString() == "System.String")
                {
                    foreach (DataRow row in table.Select("StandardName LIKE 'zzzObsolete%'"))
                    {
                        table.Rows.Remove(row);
                    }
                }

                // The TableName column is filtered only in ProfileMasterTable; in other tables it
                // is left alone.
                if ((table.TableName == "ProfileMasterTable") &&
                    table.Columns.Contains("TableName") &&
                    table.Columns["TableName"].DataType.ToString() == "System.String")
                {
                    foreach (DataRow row in table.Select("TableName LIKE 'zzzObsolete%'"))
                    {
                        table.Rows.Remove(row);
                    }
                }
            }
        }
        #endregion

        #region [Abstract methods]
        /// <summary>
        /// Fills the DataSet declared above. This has to be implemented by every database-specific Reader, as the underlying API tends to be quite specific.
        /// </summary>
        protected abstract void FillDataset();
        #endregion

        #region [IDisposable implementation]
        public void Dispose()
        {
            // Suppressing the finalizer stops the finalizer from running on an object that is
            // already disposed.
            this.Dispose(true);
            // Keine Finialisierung etwas, da die Basisklassen alle schon gelöscht werden. Dieser Punkt soll verdeutlichen, dass das Objekt disposed wird.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(Boolean disposing)
        {
            // Repeated Dispose calls do nothing after the first.
            if (isDisposed)
                return;

            // The DataSet is released only on an explicit Dispose, not from the finalizer. The
            // pooled ODBC connection stays open either way until closeConnection is called.
            if (disposing)
            {
               ds.Dispose();
            }
            isDisposed = true;
        }

        ~DbReaderBase()
        {
            this.Dispose(false);
        }
        #endregion
    }
}

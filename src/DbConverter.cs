/*
 * Writes a source DataSet into a new database file. convert creates the file, passes each source
 * table through convertTable (create the table, then import its rows) and finally calls
 * detachDatabase. Subclasses supply those steps and share the target path and source DataSet set
 * in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

namespace MdbConverter
{
    public abstract class DbConverter
    {
        #region public methods
        public abstract bool createDbFile();
        public abstract bool createTable(DataTable t);
        public abstract void importData(DataTable t);
        public abstract void addRelations();
        public abstract void detachDatabase();
        //hook method
        public virtual void convertTable(DataTable table)
        {
            // Import runs only when the table was created, and an exception from importData is
            // logged so the remaining tables are still converted.
            if (createTable(table))
            {
                try
                {
                    importData(table);
                }
                catch (Exception ex)
                {
                    Program.logMessage("Exception caught : " + ex.Message);
                }
            }
        }

        //template method
        public virtual void convert()
        {
            // When createDbFile returns false, no table is converted and detachDatabase is not
            // called.
            if (createDbFile())
            {
                foreach (DataTable t in SourceDatabase.Tables)
                    convertTable(t);
                detachDatabase();
            }
        }

        public virtual DataTable getRelationsTable()
        {
            if (!SourceDatabase.Tables.Contains("InfoTableRelations"))
            {
                Program.logMessage(String.Format("{0} table was not found.", "InfoTableRelations"));
                return new DataTable("InfoTableRelations");
            }
            else
                return SourceDatabase.Tables["InfoTableRelations"];
        }
        #endregion
        //ctor
        public DbConverter(string dbPath, DataSet ds)
        {
            databasePath = dbPath;
            List<string> reservedDbNames = new List<string>() { "master", "model", "msdb", "tempdb" };
            // For an .mdf target, a DataSet named after a SQL Server system database gets a
            // suffix, e.g. "tempdb" becomes "tempdb_AS_database"; the match is case-sensitive and
            // renames the caller's DataSet.
            if(Path.GetExtension(dbPath).ToLower()==".mdf" && reservedDbNames.Contains(ds.DataSetName))
                ds.DataSetName = ds.DataSetName + "_AS_database";
            sourceDatabase = ds;
        }
        //protecte properties
        protected string DatabasePath { get { return databasePath; } }
        protected DataSet SourceDatabase { get { return sourceDatabase; } }
        //private fields
        private string databasePath;
        private DataSet sourceDatabase;
    }
}

using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;

namespace MdbConverter
{
    /// <summary>
    /// manages the ODBC database connections
    /// </summary>
    class ConnectionManager
    {
        #region [Membervariables]
        /// <summary>Object for the singleton design pattern</summary>
        private static ConnectionManager instance;
        /// <summary>Stores all the open connections together with the path of the database to which they connect.</summary>
        /// <remarks>It can be necessary to have several database open at the same time.</remarks>
        private static Dictionary<string, OdbcConnection> connectionPool;
        #endregion //[Eigene Membervariablen]

        #region [Constructors]
        /// <summary>
        /// Constructor to create an instance. This is private because of the singleton design pattern: only one instance of this object can exist. It is always accessed via the property "Instance".
        /// </summary>
        private ConnectionManager()
        {
            // The pool is static but created in the private constructor, so it exists only after
            // Instance has been read once. Keys are the path strings exactly as passed, so two
            // spellings of the same file get two separate connections.
            connectionPool = new Dictionary<string, OdbcConnection>();
        }

        #endregion //[Constructors]

        #region [public Properties]
        /// <summary>
        /// Returns a new instance if none exists yet. Otherwise the existing instance is returned. This procedure can be used at any time with ConnectionManager.Instance.methodName(...)
        /// </summary>
        public static ConnectionManager Instance
        {
            get
            {
                // The first read creates the instance and, with it, the pool. Later reads return
                // that same object.
                if (instance == null)
                {
                    instance = new ConnectionManager();
                }
                return instance;
            }
        }

        #endregion

        #region [public Methods]
        #region [Connection Handling]
        /// <summary>
        /// Open a connection to the passed database and add it to the connection pool.
        /// </summary>
        /// <param name="dbPath">Path to the database file</param>
        /// <returns>An open connection to the passed database.</returns>
        public OdbcConnection getOpenConnection(string dbPath)
        {
            // Add the connection to the pool if it does not yet exist.
            if (connectionPool.ContainsKey(dbPath))
                return connectionPool[dbPath];
            
            // For any extension other than .mdb or .sqlite this is null, so Open below throws and
            // nothing is added to the pool.
            OdbcConnection connection = createConnection(dbPath);
            
            // Open runs before Add, so a failed open leaves no entry and a later call for the same
            // path tries again.
            connection.Open();
            connectionPool.Add(dbPath, connection);
            
            return connection;
        }

        /// <summary>
        /// Create a new connection to the passed database.
        /// </summary>
        /// <param name="dbPath">Filepath to the database file.</param>
        /// <returns>The newly created connection.</returns>
        private OdbcConnection createConnection(string dbPath)
        {
            // This stays null unless the extension matches. The comparison ignores case, so
            // "Net.MDB" also gets the Access driver.
            OdbcConnection oRet = null;

            /*
             * Here it is distinguished, which database is used. The connection that is created depends on this decision.
             * Files ending in .mdb are opened with the MS Access driver, files ending in .sqlite with the SQLite3 ODBC driver.
             * For any other extension no connection is created.
             */
            if (string.Compare(Path.GetExtension(dbPath), ".mdb", true) == 0)
            {
                String cnnStr = "Driver={Microsoft Access Driver (*.mdb, *.accdb)};DBQ=" + dbPath;
                oRet = new OdbcConnection(cnnStr);
            }
            else if (string.Compare(Path.GetExtension(dbPath), ".sqlite", true) == 0)
            {
                String cnnStr = "Driver={SQLite3 ODBC Driver};Database=" + dbPath;
                oRet = new OdbcConnection(cnnStr);
            }

            return oRet;
        }

        /// <summary>
        /// Close the passed connection and remove it from the connection pool.
        /// </summary>
        /// <param name="dbPath">The path to the database to close.</param>
        public bool closeConnection(string dbPath)
        {
            bool bRet = false;
            if (connectionPool.ContainsKey(dbPath))
            {
                // Close the connection and remove it from the connection pool
                connectionPool[dbPath].Close();
                // The entry is removed after Close so the next getOpenConnection for this path
                // opens a fresh connection instead of returning the closed one.
                connectionPool.Remove(dbPath);
                bRet = true;
            }
            // This is false when the path was never opened or was already closed; nothing is
            // changed in that case.
            return bRet;
        }
        #endregion //[Verbindungsmethoden]
        #endregion //[Public Methods]
    }
}

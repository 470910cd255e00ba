/*
 * Picks the writer from the lowercased target extension: ".mdf" gives the SQL Server writer, and
 * ".sqlite" or any other extension gives the SQLite writer.
 */
using System.IO;

namespace MdbConverter
{
    public static class DbFactory
    {
        public static DbConverter Get(string dbPath, System.Data.DataSet ds)
        {
            string ext = Path.GetExtension(dbPath).ToLower();
            switch (ext)
            {
                case ".mdf":
                    return new SQLServerConverter(dbPath, ds);
                case ".sqlite":
                default:
                    return new SQLiteNetConverter(dbPath, ds);
            }
        }
    }
}

/*
 * Chooses the reader for the source file by its lowercased extension: ".mdb" and ".mdf" each get
 * their own reader, and any other extension leaves the result null.
 */
using System.IO;

namespace MdbConverter
{
    class DbReaderFactory
    {
        public static IDbReader GetReader(string dbPath, bool skipObsolete)
        {
            IDbReader reader = null;
            string ext = Path.GetExtension(dbPath).ToLower();
            switch (ext)
            {
                case ".mdb":
                    reader = new MdbReader(dbPath, skipObsolete);
                    break;
                case ".mdf":
                    reader = new SqlServerReader(dbPath, skipObsolete);
                    break;
            }

           return reader;
        }
    }
}

/*
 * Command-line entry point. It parses the source path, the output formats and the /skipObsolete
 * flag, starts a log file beside the source, derives one output path per requested format, reads
 * the source through a reader and hands its DataSet to a converter for each output. Messages go to
 * the console, and also to the log once it is initialized. An unhandled exception is logged and
 * ends the process with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace MdbConverter
{
    class Program
    {
        /// <summary>
        /// Construct the name of the output db using the original name and the output format
        /// </summary>
        /// <param name="formatSpecList"></param>
        /// <param name="mdbPath"></param>
        /// <param name="outputDbs"></param>
        static void GetOutputDbs(List<string> formatSpecList, string mdbPath, ref List<string> outputDbs)
        {
            // Example: for C:\d\MyDb.mdb, "sqlite" gives C:\d\MyDb.sqlite and "mdf" gives
            // C:\d\MyDb.mdf; a repeated format is added once, and unknown format names are
            // ignored.
            foreach (string s in formatSpecList)
            { 
                switch (s)
                {
                    case "sqlite":
                        string dbFile = Path.ChangeExtension(mdbPath, ".sqlite");
                        if (!outputDbs.Contains(dbFile))
                        {
                            // An existing output is copied to a ".old" file, overwriting any
                            // earlier backup, and then deleted so the converter starts from a
                            // fresh file.
                            if (File.Exists(dbFile))
                            {
                                File.Copy(dbFile, dbFile + ".old", true);
                                File.Delete(dbFile);
                            }
                            outputDbs.Add(dbFile);
                        }
                        break;
                    case "mdf":
                        string mdfFile = Path.ChangeExtension(mdbPath, ".mdf");
                        if (!outputDbs.Contains(mdfFile))
                        {
                            if (File.Exists(mdfFile))
                            {
                                File.Copy(mdfFile, mdfFile + ".old", true);
                                File.Delete(mdfFile);

                                // The SQL Server log beside MyDb.mdf is MyDb_log.ldf; it is backed
                                // up only when the .mdf itself existed.
                                string ldfFile = mdfFile.Replace(".mdf", "_log.ldf");
                                if (File.Exists(ldfFile))
                                {
                                    File.Copy(ldfFile, ldfFile + ".old", true);
                                    File.Delete(ldfFile);
                                }
                            }
                            outputDbs.Add(mdfFile);
                        }
                        break;
                    default:
                        break;
                }
            }
        }
        static void initializeLogging(string logFile)
        {
            // Removing the previous log first makes each run start with an empty file.
            if (File.Exists(logFile))
                File.Delete(logFile);
            log = new Logging(logFile);
        }
        public static void logMessage(string p)
        {
            // Before logging is initialized, messages reach only the console.
            if (log != null)
                log.LogMessage(p);

            Console.WriteLine(p);
        }
        private static Logging log;
        static int Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(ExceptionHandler);
            int ret = 0;
            string mdbPath = string.Empty;
            bool skipObsolete = false;//Specify the fiedls containig this mean wont be imported into destination db
            List<string> lstFormatSpec= new List<string>();

            //parse command line args
            if (!parseCmdLine(args, out mdbPath,out lstFormatSpec, out skipObsolete))
            {
                printUsage();
                ret = -1;
            }
            else
            {
                // The log takes the source name with a .log extension, e.g. MyDb.mdb gives
                // MyDb.log.
                initializeLogging(Path.ChangeExtension(mdbPath,"log"));
                List<string> output = new List<string>();
                GetOutputDbs(lstFormatSpec, mdbPath, ref output);
                IDbReader reader = DbReaderFactory.GetReader(mdbPath, skipObsolete);

                foreach (string outputDb in output)
                {
                    // GetDataset is called once per output, and the converter's constructor may
                    // rename the DataSet it returns.
                    var dbConv = DbFactory.Get(outputDb, reader.GetDataset());
                    dbConv.convert();
                }
            }
            // Returns 0 after converting, or -1 when the arguments were rejected and usage was
            // printed.
            return ret;
        }
        #region command line handling
        private static void printUsage()
        {
            Console.WriteLine("--------------------------------------------------------------------------");
            Console.WriteLine("---------------MdbConverter usage information------------------------");
            Console.WriteLine("Convert a given Microsoft database (mdb or mdf) to specified database file format");
            Console.WriteLine("New database(s) will be saved in same location with the given database");
            Console.WriteLine("Parameters: {0}.exe dbPath [/format:sqlite,mdf] [/skipObsolete]", Assembly.GetExecutingAssembly().GetName().Name);
            Console.WriteLine("For SQLite format use /format:sqlite");
            Console.WriteLine("For SQLServer format use /format:mdf");
            Console.WriteLine("If /format: is missing the sqlite format is used");
            Console.WriteLine("Example: {0}.exe c:\\MyDb.mdb", Assembly.GetExecutingAssembly().GetName().Name);
            Console.WriteLine("Above line convert MyDb.mdb to MyDb.sqlite");
            Console.WriteLine("----------------------------------------------------------------------------");
        }
        private static bool parseCmdLine(string[] args, out string mdbPath, out List<string> formatSpec, out bool skipObsolete)
        {
            mdbPath = string.Empty;
            formatSpec = new List<string>();
            skipObsolete = false;

            foreach (string param in args)
            {
                // Example: "/format:sqlite,mdf" drops its 8-character prefix and adds "sqlite" and
                // "mdf"; several /format: switches accumulate.
                if (param.StartsWith("/format:")) //format specified by user
                {
                    string[] fmts = param.Substring(8).Split(',');
                    formatSpec.AddRange(fmts);
                }
                else if (param == "/skipObsolete")
                {
                    skipObsolete = true;
                }
                else //check if this param is the db file
                    if (File.Exists(param))
                {
                    // Any other argument naming an existing file becomes the source path; when
                    // several do, the last one wins, and arguments that are not existing files are
                    // skipped without notice.
                    mdbPath = param;
                }
            }

            if (formatSpec.Count == 0)
                formatSpec.Add("sqlite");

            // Arguments are rejected when no existing source file was given; without a /format:
            // switch, sqlite is used.
            return (File.Exists(mdbPath) && formatSpec.Count > 0);
        }
        #endregion
        /// <summary>
        /// SQLite doesn't close the connection so if an exception is thrown then
        /// we cannot remove the file generated by SQLite.
        /// To fix this just call Environment.Exit(1) in main
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private static void ExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            // The message is logged before exiting so the failure is recorded, and
            // Environment.Exit ends the process with code 1.
            Exception e = (Exception)args.ExceptionObject;
            logMessage("Exception caught : " + e.Message);
            Environment.Exit(1);
        }
    }
}

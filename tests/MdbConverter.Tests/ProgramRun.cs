using System;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using Xunit;

// The tests share the SqlClient stand-in's list of attached databases and the console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MdbConverter.Tests
{
    /// <summary>
    /// Runs MdbConverter as a process, the way a user runs it, in a temporary folder of its own.
    /// </summary>
    public sealed class ProgramRun : IDisposable
    {
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "mdbconv-" + Guid.NewGuid().ToString("N"));

        public ProgramRun()
        {
            Directory.CreateDirectory(Folder);
        }

        /// <summary>Copies tests/data/name into the folder and returns its new path.</summary>
        public string CopySample(string name)
        {
            string data = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "data", name);
            string target = Path.Combine(Folder, name);
            File.Copy(data, target);
            return target;
        }

        public string PathOf(string name)
        {
            return Path.Combine(Folder, name);
        }

        /// <summary>Runs the program with args and returns its exit code and what it wrote.</summary>
        public (int ExitCode, string Output) Run(params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Folder };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MdbConverter.dll"));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            using (Process process = Process.Start(info))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output + error.Result);
            }
        }

        /// <summary>Runs a query on a SQLite file (an .mdf is one here too) and returns its rows.</summary>
        public static DataTable Query(string file, string sql)
        {
            using (var conn = new SQLiteConnection("Data Source=" + file))
            using (var adapter = new SQLiteDataAdapter(sql, conn))
            {
                var result = new DataTable();
                adapter.Fill(result);
                return result;
            }
        }

        public void Dispose()
        {
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}

/*
 * Runs the program on sources that can't be converted and checks the exit code and where the error
 * is reported.
 */
using System.IO;
using Xunit;

namespace MdbConverter.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void NoExistingSourcePrintsUsageAndReturnsMinusOne()
        {
            using (var run = new ProgramRun())
            {
                var (exitCode, output) = run.Run(run.PathOf("missing.mdb"), "/format:sqlite");
                // The usage path's -1 is observed as 255, the low eight bits of the process exit
                // status.
                Assert.Equal(255, exitCode);
                Assert.Contains("MdbConverter usage information", output);
            }
        }

        [Fact]
        public void FailureIsReportedOnConsoleAndInLogWithExitCodeOne()
        {
            using (var run = new ProgramRun())
            {
                string source = run.PathOf("x.mdb");
                // Plain text can't be read as an Access database, and the failure must appear both
                // in the output and in x.log, which is named after the source.
                File.WriteAllText(source, "this is plain text, not an Access database");
                var (exitCode, output) = run.Run(source);
                Assert.Equal(1, exitCode);
                Assert.Contains("Exception caught : ", output);
                Assert.Contains("Exception caught : ", File.ReadAllText(run.PathOf("x.log")));
            }
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace QuavoVel.Tests
{
    /// <summary>
    /// Runs the built program as a process, as a batch job does, and checks what it prints and
    /// its exit code. The process sees -9002 as 214 and -9001 as 215.
    /// </summary>
    public class CurrentEKBTimeTests
    {
        const int ArgumentMissing = 214;
        const int CannotDetermine = 215;

        static (int ExitCode, string Output) Run(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
            };
            // The program and EPBatchFacility.xml are copied beside the tests.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CurrentEKBTime.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using Process process = Process.Start(start);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        [Fact]
        public void WrongNumberOfArgumentsPrintsUsage()
        {
            var (exitCode, output) = Run("ekb", "localhost/ekb");

            Assert.Equal("Usage: [user] [data source] [level]", output.Trim());
            Assert.Equal(ArgumentMissing, exitCode);
        }

        [Theory]
        [InlineData("MONTH+1-1")]
        [InlineData("MONTH++1")]
        public void DescriptorWithBothSignsOrOneSignTwiceIsRejected(string descriptor)
        {
            var (exitCode, output) = Run("ekb", "localhost/ekb", descriptor);

            Assert.Equal(new[] { "Invalid Level Descriptor", "Cannot determine current time [" + descriptor + "]" },
                output.TrimEnd().Split('\n'));
            Assert.Equal(CannotDetermine, exitCode);
        }

        [Fact]
        public void LoginMissingFromTheFacilityFileIsReportedBeforeConnecting()
        {
            var (exitCode, output) = Run("nobody", "localhost/ekb", "MONTH");

            string[] lines = output.TrimEnd().Split('\n');
            Assert.Equal(2, lines.Length);
            Assert.Contains("nobody", lines[0]);
            Assert.Equal("Cannot determine current time [MONTH]", lines[1]);
            Assert.Equal(CannotDetermine, exitCode);
        }
    }
}

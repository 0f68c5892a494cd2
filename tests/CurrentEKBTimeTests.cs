using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace QuavoVel.Tests
{
    /// <summary>
    /// Runs the built program as a process, as a batch job does, and checks what it prints and
    /// its exit code. The process sees -9002 as 214 and -9001 as 215. The calendar tests read the
    /// sample that stubs/postgres.sh loads: month ids yyyy-MM from two months before the current
    /// one to two after, the current month's weeks starting on days 1, 8, 15, 22 and 29, and
    /// today's day yyyy-MM-dd.
    /// </summary>
    public class CurrentEKBTimeTests
    {
        const int ArgumentMissing = 214;
        const int CannotDetermine = 215;

        static (int ExitCode, string Output) Run(params string[] args)
        {
            return RunUnder(null, args);
        }

        /// <summary>
        /// Runs the program with LC_ALL set to the given locale, when there is one, so that it
        /// renders dates in that locale's regional format.
        /// </summary>
        static (int ExitCode, string Output) RunUnder(string locale, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
            };
            if (locale != null)
            {
                start.Environment["LC_ALL"] = locale;
            }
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

        [Fact]
        public void LevelInAnyCasePrintsItsCurrentMember()
        {
            var (exitCode, output) = Run("ekb", "localhost/ekb", "month");

            Assert.Equal(DateTime.Today.ToString("yyyy-MM"), output.Trim());
            Assert.Equal(0, exitCode);
        }

        [Theory]
        [InlineData("MONTH+1", 1, null)]
        [InlineData("MONTH-1", -1, null)]
        // A regional date format that is not month/day/year.
        [InlineData("MONTH+1", 1, "sv_SE.UTF-8")]
        public void OffsetPrintsTheMemberThatManyPeriodsAway(string descriptor, int months, string locale)
        {
            var (exitCode, output) = RunUnder(locale, "ekb", "localhost/ekb", descriptor);

            Assert.Equal(DateTime.Today.AddMonths(months).ToString("yyyy-MM"), output.Trim());
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void OffsetPastTheCalendarIsRejected()
        {
            // The sample ends two months after the current one.
            var (exitCode, output) = Run("ekb", "localhost/ekb", "MONTH+3");

            Assert.Equal(new[] { "Reference beyond defined Calendar", "Cannot determine current time [MONTH+3]" },
                output.TrimEnd().Split('\n'));
            Assert.Equal(CannotDetermine, exitCode);
        }

        [Fact]
        public void ShowAllListsEveryLevelFarthestFromTheCoreFirst()
        {
            var (exitCode, output) = Run("ekb", "localhost/ekb", "SHOW_ALL");

            string[] lines = output.Trim('\n').Split('\n');
            Assert.Equal(string.Format("{0,-20}{1,-20}{2,10}", "Member", "Level", "Start Date"), lines[0]);
            Assert.StartsWith(string.Format("{0,-20}{1,-20}", DateTime.Today.ToString("yyyy-MM"), "MONTH"), lines[2]);
            Assert.StartsWith(string.Format("{0,-20}{1,-20}", DateTime.Today.ToString("yyyy-MM") + "-W" + ((DateTime.Today.Day + 6) / 7), "WEEK"), lines[3]);
            Assert.StartsWith(string.Format("{0,-20}{1,-20}", DateTime.Today.ToString("yyyy-MM-dd"), "DAY"), lines[4]);
            Assert.Equal(5, lines.Length);
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void WeekOfMonthPrintsThePositionOfTodaysWeek()
        {
            var (exitCode, output) = Run("ekb", "localhost/ekb", "WEEK_OF_MONTH");

            Assert.Equal(((DateTime.Today.Day + 6) / 7).ToString(), output.Trim());
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void LevelWithoutCurrentMemberCannotBeDetermined()
        {
            var (exitCode, output) = Run("ekb", "localhost/ekb", "QUARTER");

            Assert.Equal("Cannot determine current time [QUARTER]", output.Trim());
            Assert.Equal(CannotDetermine, exitCode);
        }
    }
}

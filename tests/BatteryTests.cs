/*
 * Checks how ParseBatteryData totals AC time per day from the .PWM logs under a fixed machine
 * folder, given a start timestamp. The constructor deletes that folder, so each test begins with
 * no logs and writes its own.
 */
using Evritra.Modern.Plugins.BelreNia.Modules.IOPortModule;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace IOPortModule.Tests
{
    /// <summary>
    /// AC time from the Power Manager logs.
    /// </summary>
    public sealed class BatteryTests : IClassFixture<WorkingFolder>
    {
        private const string LogFolder = @"C:\ProgramData\Evritra\Power Manager";

        public BatteryTests(WorkingFolder folder)
        {
            folder.Enter();
            if (Directory.Exists(LogFolder))
            {
                Directory.Delete(LogFolder, true);
            }
        }

        [Fact]
        public void AcTimeIsTotalledPerDayOverAllLogs()
        {
            // Each log is a [date] header followed by time-stamped records. Here 10:00 to 11:00
            // gives one hour on the first day, and 08:00 to 08:30 gives half an hour on the
            // second.
            WriteLog("monday.PWM", "[2026-12-01]", "10:00:00 5,1,0,80,0,0,0,0,0,0", "11:00:00 0,2,1,95,0,0,0,0,0,0");
            WriteLog("tuesday.PWM", "[2026-12-02]", "08:00:00 5,1,0,40,0,0,0,0,0,0", "08:30:00 0,2,1,60,0,0,0,0,0,0");

            Dictionary<string, BatteryPortData> days = new ParseBatteryData().GetBatteryData("2026-12-01T00:00:00");

            Assert.Equal(new[] { "01:00:00", "00:30:00" }, new[] { days["2026-12-01"].duration, days["2026-12-02"].duration });
            Assert.Equal(new[] { 2, 2 }, new[] { days["2026-12-01"].nCount, days["2026-12-02"].nCount });
        }

        [Fact]
        public void EarlyRecordsAreSkippedLogoffClosesASpanAndNoFolderGivesNull()
        {
            // With no log folder the result is null rather than an empty table.
            Assert.Null(new ParseBatteryData().GetBatteryData("2026-12-01T09:00:00"));
            // The 08:00 record falls before the 09:00 start and is skipped.
            WriteLog("log.PWM", "[2026-12-01]", "08:00:00 5,1,0,10,0,0,0,0,0,0", "10:00:00 5,1,0,20,0,0,0,0,0,0",
                "10:20:00 2,1,0,30,0,0,0,0,0,0", "10:50:00 0,1,0,40,0,0,0,0,0,0", "11:00:00 0,2,1,50,0,0,0,0,0,0");

            BatteryPortData day = new ParseBatteryData().GetBatteryData("2026-12-01T09:00:00")["2026-12-01"];

            Assert.Equal("00:30:00", day.duration);
            Assert.Equal(2, day.nCount);
        }

        private static void WriteLog(string name, params string[] lines)
        {
            Directory.CreateDirectory(LogFolder);
            File.WriteAllLines(Path.Combine(LogFolder, name), lines);
        }
    }
}

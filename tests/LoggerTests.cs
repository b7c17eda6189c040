/*
 * Tests of the shared Logger.Instance: reports go as lines to the file passed to Start and as rows
 * to LogTable, old rows are trimmed as more reports arrive, and reports racing a Stop leave only
 * whole lines. Parallel runs are turned off because tests share this singleton and the fixture
 * changes the process's current directory.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommonLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SchedulerTests
{
    public class LoggerTests
    {
        [Fact]
        public void ReportWritesAFormattedLineAndTrimsOldRows()
        {
            string file = Path.GetTempFileName();
            Logger.Instance.Start(file);
            Logger.Instance.Report(LogType.Warning, this, "disk low");
            // A null source is written with the type name Object.
            Logger.Instance.Report(LogType.Error, null, "no source");
            Logger.Instance.Stop();
            string[] lines = File.ReadAllLines(file);
            Assert.EndsWith(" Warning LoggerTests\tdisk low", lines[0]);
            Assert.EndsWith(" Error Object\tno source", lines[1]);

            DataTable table = Logger.Instance.LogTable;
            DataRow old = table.Rows.Add("old", DateTime.Now.AddMinutes(-2), LogType.Error);
            DataRow recent = table.Rows.Add("recent", DateTime.Now.AddSeconds(-30), LogType.Error);
            // These reports must trim by age: afterwards the row two minutes old is gone and the
            // one thirty seconds old is kept.
            for (int i = 0; i < 25; i++)
                Logger.Instance.Report(LogType.Warning, this, "fill " + i);
            DataRow[] rows = table.Rows.Cast<DataRow>().ToArray();
            Assert.DoesNotContain(old, rows);
            Assert.Contains(recent, rows);
        }

        [Fact]
        public void ReportsFromSeveralThreadsAndAStopKeepWholeLines()
        {
            string file = Path.GetTempFileName();
            Logger.Instance.Start(file);
            string text = new string('x', 20000);
            int reported = 0;
            Task[] reporters = Enumerable.Range(0, 4).Select(t => Task.Run(() =>
            {
                for (int i = 0; i < 100; i++, Interlocked.Increment(ref reported))
                    Logger.Instance.Report(LogType.Warning, this, text + " " + t);
            })).ToArray();
            // reported counts finished reports, so Stop comes while the four tasks are still
            // writing long lines; every line in the file must still hold a whole message ending in
            // its task number.
            SpinWait.SpinUntil(() => reported >= 200, 5000);
            Logger.Instance.Stop();
            Task.WaitAll(reporters);
            string[] lines = File.ReadAllLines(file);
            Assert.True(lines.Length >= 200);
            Assert.All(lines, l => Assert.Matches(" Warning LoggerTests\tx{20000} \\d$", l));
        }
    }
}

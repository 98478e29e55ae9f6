/*
 * Checks that raising the local database changed event starts a monitor, keyed by repository id,
 * for each active printer row the spooler knows, and removes it once the row's Status drops to 0.
 * Env.Keep follows whether that monitor is running.
 */
using Xunit;

namespace PageControlSpoolMonitor.Tests
{
    public class ProgramTests
    {
        public ProgramTests() { Env.Fresh(); }

        [Fact]
        public void RowSwitchedOnAndOffStartsAndStopsItsMonitor()
        {
            Env.AddPrinter("P1");
            var row = new Printer { CurrentName = "P1", DriverName = "Driver P1", Status = 1 };
            row.Id = (int)Repo.InsertPrinter(row);
            // This row is active but names a printer the spooler lacks, so no monitor is started
            // for it.
            Repo.InsertPrinter(new Printer { CurrentName = "Gone", Status = 1 });

            Program.CallLocalDbChangedEvent(this, "test");
            Assert.Equal(new[] { row.Id }, Env.Program.monitors.Keys);
            Assert.True(Env.Keep("P1"));

            row.Status = 0;
            Repo.UpdatePrinter(row);
            Program.CallLocalDbChangedEvent(this, "test");
            Assert.Empty(Env.Program.monitors);
            Assert.False(Env.Keep("P1"));
        }
    }
}

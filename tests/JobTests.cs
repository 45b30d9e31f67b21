/*
 * Drives the program's task queue and main window from xUnit, feeding test runs through TaskQueue
 * and collecting every message in a shared log. RunQueue appends a DoneTask and waits up to a
 * minute for it to set _done. OnMessage also sets _done on an error, so a failing run ends the
 * wait instead of timing out. xUnit makes a new instance for each test, so each test gets its own
 * queue, log and event, and Dispose terminates the queue.
 */
namespace Lisbon.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows.Forms;
    using Xunit;

    /// <summary>
    /// The jobs, through the program's own classes. One class, so the tests run one at a time:
    /// each unit test has one scratch database file.
    /// </summary>
    public class JobTests : IDisposable
    {
        readonly TaskQueue _queue = new TaskQueue();
        readonly List<string> _log = new List<string>();
        readonly ManualResetEvent _done = new ManualResetEvent(false);

        /// <summary>
        /// Sets _done when the queue reaches it.
        /// </summary>
        class DoneTask : Task
        {
            ManualResetEvent _done;

            public DoneTask(ManualResetEvent done)
            {
                _done = done;
            }

            public override void Run()
            {
                _done.Set();
            }

            /// <summary>
            /// Abort does nothing because Run only sets an event and has no steps to end.
            /// </summary>
            public override void Abort()
            {
            }
        }

        public void Dispose()
        {
            _queue.Terminate();
        }

        // As MainForm.OnMessage: an error is marked and clears the queue; it also ends the wait.
        void OnMessage(string message, bool error)
        {
            // The handler may be called while the test thread reads the log in RunQueue, hence the
            // lock on both sides.
            lock (_log)
                _log.Add((error ? "*** " : "") + message);
            if (error)
            {
                _queue.Clear();
                _done.Set();
            }
        }

        List<string> RunQueue()
        {
            // DoneTask goes last, so _done is set only after every earlier task has run, unless an
            // error set it first.
            _queue.Add(new DoneTask(_done));
            Assert.True(_done.WaitOne(TimeSpan.FromMinutes(1)), "the queue did not finish");
            // Returns a copy, so the assertions don't race with messages logged later.
            lock (_log)
                return new List<string>(_log);
        }

        static MenuItem ActionItem(Form form, string text)
        {
            // Single throws when the first menu has no item with this text, or more than one,
            // which fails the test.
            return form.Menu.MenuItems[0].MenuItems.Cast<MenuItem>().Single(item => item.Text == text);
        }

        [Fact]
        public void StartShowsWindowMenusAndDriver()
        {
            MainForm form = new MainForm();
            form.Show();
            Assert.Equal("Lisbon Admin", form.Text);
            Assert.Equal(new[] { "Action", "Stop!" }, form.Menu.MenuItems.Cast<MenuItem>().Select(item => item.Text));
            Assert.Equal(new[] { "All", "Torture", "-", "CatalogTest", "ObjectTest" },
                ActionItem(form, "Unit Test").MenuItems.Cast<MenuItem>().Select(item => item.Text));
            // Controls[0] is taken as the log box; the pattern wants exactly one version line and
            // one driver line, each ending in CRLF.
            Assert.Matches(@"^Driver Version: (\d+)\(0x[0-9a-f]+\)\r\nDriver: .+\r\n$", form.Controls[0].Text);
            // Closing ends the form's queue thread, which is no background thread.
            form.Close();
        }

        [Fact]
        public void VersionLogsTheDriverAgainAndClearScreenEmptiesTheLog()
        {
            MainForm form = new MainForm();
            form.Show();
            ActionItem(form, "Version").PerformClick();
            // Four lines start with "Driver": the start-up pair plus the pair that Version adds.
            Assert.Equal(4, form.Controls[0].Text.Split('\n').Count(line => line.StartsWith("Driver")));
            ActionItem(form, "Clear Screen").PerformClick();
            Assert.Equal("", form.Controls[0].Text);
            form.Close();
        }

        [Fact]
        public void OneTestPasses()
        {
            _queue.Add(new TestTask(OnMessage, "ObjectTest"));
            List<string> log = RunQueue();
            Assert.DoesNotContain(log, line => line.StartsWith("***"));
            // Checks the last line, so no message came after the pass line.
            Assert.Equal("ObjectTest passed", log.Last());
        }

        [Fact]
        public void AllRunsEveryTestInRunOrderThenTheTime()
        {
            // Unsorted names give the run order, which the pass lines must follow.
            foreach (string name in DatabaseUtils.GetTestNames(false))
                _queue.Add(new TestTask(OnMessage, name));
            _queue.Add(new TimerTask(OnMessage));
            List<string> log = RunQueue();
            Assert.Equal(DatabaseUtils.GetTestNames(false).Select(name => name + " passed"),
                log.Where(line => line.EndsWith(" passed")));
            // The time has the form FormatInterval gives, such as 5500 ticks as "5.500 s".
            Assert.Matches(@"^All tests done in \d+\.\d{3} s$", log.Last());
        }

        [Fact]
        public void ClearWhileATestRunsEndsItAndDropsTheQueue()
        {
            // Clear is called from the handler, as on an error or Stop!, at the test's first step.
            MessageHandler stop = delegate(string message, bool error)
            {
                OnMessage(message, error);
                // Clearing from inside the handler empties the queue behind the running test;
                // DoneTask is queued again after the clear so the wait still ends.
                _queue.Clear();
                _queue.Add(new DoneTask(_done));
            };
            _queue.Add(new TestTask(stop, "ObjectTest"));
            _queue.Add(new TestTask(stop, "CatalogTest"));
            _queue.Add(new TimerTask(stop));
            Assert.True(_done.WaitOne(TimeSpan.FromMinutes(1)));
            // Only ObjectTest's opening message was logged, so neither the rest of ObjectTest nor
            // the dropped tasks produced a line.
            Assert.StartsWith("ObjectTest: ", Assert.Single(_log));
        }

        [Fact]
        public void TerminateWhileATestRunsEndsItAndRunsNothingQueued()
        {
            // As closing the window while a run is queued, at the first test's first step.
            MessageHandler close = delegate(string message, bool error)
            {
                OnMessage(message, error);
                _queue.Terminate();
            };
            _queue.Add(new TestTask(close, "ObjectTest"));
            _queue.Add(new DoneTask(_done));
            // This wait must time out: after Terminate, the queued DoneTask must never set _done.
            Assert.False(_done.WaitOne(TimeSpan.FromSeconds(1)), "a queued task ran after Terminate");
            Assert.StartsWith("ObjectTest: ", Assert.Single(_log));
        }

        [Fact]
        public void UnknownTestNameIsAnError()
        {
            // The error clears the queue, which aborts this task, whose test was never found.
            _queue.Add(new TestTask(OnMessage, "NoSuchTest"));
            // The only log line is the error, marked by OnMessage's prefix.
            Assert.StartsWith("*** Test failed: ", Assert.Single(RunQueue()));
        }

        [Fact]
        public void TestNamesSortedForTheMenuAndInRunOrder()
        {
            Assert.Equal(new[] { "CatalogTest", "ObjectTest" }, DatabaseUtils.GetTestNames(true));
            // The sorted order is ordinal, while the unsorted order keeps the order of the test
            // list.
            Assert.Equal(new[] { "ObjectTest", "CatalogTest" }, DatabaseUtils.GetTestNames(false));
        }

        [Fact]
        public void DumpListsCatalogEntriesAndObjects()
        {
            CreationInfo info = new CreationInfo();
            info.Path = Path.Combine(Path.GetTempPath(), "DumpTest.ldb");
            info.CreateNew = true;
            StringWriter output = new StringWriter();
            // Console output is captured and then restored in finally, so a throwing Dump can't
            // leave Console.Out redirected for later tests.
            TextWriter standardOutput = Console.Out;
            using (Database database = Database.Create(info))
            {
                int id = database.StoreObject(new byte[] { 0x01, 0xAB });
                // The empty object still gives a line, which makes three in all: one catalog entry
                // and two objects.
                database.StoreObject(new byte[0]);
                database.AddCatalogEntry("first", id);
                Console.SetOut(output);
                try
                {
                    DatabaseUtils.Dump(database);
                }
                finally
                {
                    Console.SetOut(standardOutput);
                }
            }
            // RemoveEmptyEntries drops the empty piece after the last newline.
            string[] lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(3, lines.Length);
            Assert.Contains("'first'", lines[0]);
            // Dump writes catalog entries first, and the assertion expects the first stored
            // object's line next, with its bytes in BitConverter's hyphenated hex.
            Assert.Contains("01-AB", lines[1]);
        }
    }
}

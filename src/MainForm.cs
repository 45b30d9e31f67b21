/*
 * A Windows Forms admin window that opens database files picked by the user to dump them, print
 * runtime figures or verify them, and queues unit tests on a TaskQueue whose worker thread runs
 * them one after another. Test output comes back through OnMessage, which hands it to the UI
 * thread and appends it to a read-only multiline text box. An error message or the Stop! menu
 * aborts the running task and empties the queue. Closing the form terminates the queue and sets
 * _closed so that later messages are dropped.
 */
using System;

namespace Lisbon {
	using System.ComponentModel;
	using System.Drawing;
	using System.Windows.Forms;

	public class MainForm : Form
	{

		private TextBox _statusBox;
		private MainMenu _mainMenu;
		private MenuItem _actionMenu;
		private MenuItem _menuItemDump;
		private MenuItem _menuItemInfo;
		private MenuItem _menuItemUnitTest;
		private MenuItem _menuItemAllTests;
		private MenuItem _menuItemTorture;
		private MenuItem _menuItemUnitTestSeparator;
		private MenuItem _menuItemVerify;
		private MenuItem _menuItemClearScreen;
		private MenuItem _menuItemActionSeparator;
        private MenuItem _stopMenu;
        private MenuItem _menuItemVersion;

		/// <summary>
		/// Carries the text from OnMessage to WriteMessage, because the EventHandler passed to
		/// Invoke has no message argument.
		/// </summary>
		private string _message;
		private string _fileName;
        /// <summary>
        /// The queue starts its worker thread in its constructor, so tests can be added as soon as
        /// the form exists.
        /// </summary>
        private TaskQueue _tasks = new TaskQueue();
        /// <summary>
        /// Set in OnClosed after the queue is terminated; OnMessage checks it and ignores anything
        /// a finishing task still reports.
        /// </summary>
        private bool _closed = false;

		public MainForm()
		{
			InitializeComponent();
            MinimizeBox = false;
            // Each name from GetTestNames(true) becomes an item under Unit Test, after All,
            // Torture and the separator, and each uses OnRunTest, which queues the test named by
            // the clicked item's Text.
            foreach (string name in DatabaseUtils.GetTestNames(true))
            {
                MenuItem item = new MenuItem();
                item.Text = name;
                item.Click += new EventHandler(OnRunTest);
                _menuItemUnitTest.MenuItems.Add(item);
            }
		}

        void InitializeComponent()
        {
            this._mainMenu = new System.Windows.Forms.MainMenu();
            this._actionMenu = new System.Windows.Forms.MenuItem();
            this._menuItemClearScreen = new System.Windows.Forms.MenuItem();
            this._menuItemActionSeparator = new System.Windows.Forms.MenuItem();
            this._menuItemDump = new System.Windows.Forms.MenuItem();
            this._menuItemInfo = new System.Windows.Forms.MenuItem();
            this._menuItemVerify = new System.Windows.Forms.MenuItem();
            this._menuItemUnitTest = new System.Windows.Forms.MenuItem();
            this._menuItemAllTests = new System.Windows.Forms.MenuItem();
            this._menuItemTorture = new System.Windows.Forms.MenuItem();
            this._menuItemUnitTestSeparator = new System.Windows.Forms.MenuItem();
            this._menuItemVersion = new System.Windows.Forms.MenuItem();
            this._stopMenu = new System.Windows.Forms.MenuItem();
            this._statusBox = new System.Windows.Forms.TextBox();
            // 
            // _mainMenu
            // 
            this._mainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this._actionMenu,
            this._stopMenu});
            // 
            // _actionMenu
            // 
            this._actionMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this._menuItemClearScreen,
            this._menuItemActionSeparator,
            this._menuItemVersion,
            this._menuItemDump,
            this._menuItemInfo,
            this._menuItemVerify,
            this._menuItemUnitTest});
            this._actionMenu.Text = "Action";
            // 
            // _menuItemClearScreen
            // 
            this._menuItemClearScreen.Text = "Clear Screen";
            this._menuItemClearScreen.Click += new System.EventHandler(this.OnClearScreen);
            // 
            // _menuItemActionSeparator
            // 
            this._menuItemActionSeparator.Text = "-";
            // 
            // _menuItemDump
            // 
            this._menuItemDump.Text = "Dump";
            this._menuItemDump.Click += new System.EventHandler(this.OnDump);
            // 
            // _menuItemInfo
            // 
            this._menuItemInfo.Text = "Info";
            this._menuItemInfo.Click += new System.EventHandler(this.OnInfo);
            // 
            // _menuItemVerify
            // 
            this._menuItemVerify.Text = "Verify";
            this._menuItemVerify.Click += new System.EventHandler(this.OnVerify);
            // 
            // _menuItemUnitTest
            // 
            this._menuItemUnitTest.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this._menuItemAllTests,
            this._menuItemTorture,
            this._menuItemUnitTestSeparator});
            this._menuItemUnitTest.Text = "Unit Test";
            // 
            // _menuItemAllTests
            // 
            this._menuItemAllTests.Text = "All";
            this._menuItemAllTests.Click += new System.EventHandler(this.OnRunAllTests);
            // 
            // _menuItemTorture
            // 
            this._menuItemTorture.Text = "Torture";
            this._menuItemTorture.Click += new System.EventHandler(this.OnTortureClicked);
            // 
            // _menuItemUnitTestSeparator
            // 
            this._menuItemUnitTestSeparator.Text = "-";
            // 
            // _menuItemVersion
            // 
            this._menuItemVersion.Text = "Version";
            this._menuItemVersion.Click += new System.EventHandler(this.OnVersionClicked);
            // 
            // _stopMenu
            // 
            this._stopMenu.Text = "Stop!";
            this._stopMenu.Click += new System.EventHandler(this.OnStopClicked);
            // 
            // _statusBox
            // 
            this._statusBox.Multiline = true;
            this._statusBox.ReadOnly = true;
            this._statusBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this._statusBox.Size = new System.Drawing.Size(240, 272);
            this._statusBox.Text = "";
            // 
            // MainForm
            // 
            this.ClientSize = new System.Drawing.Size(634, 510);
            this.Controls.Add(this._statusBox);
            this.Menu = this._mainMenu;
            this.Text = "Lisbon Admin";
        }

		public static void Main()
		{
			Application.Run(new MainForm());
		}

        Database OpenDatabase(CreationInfo info)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.FileName = _fileName;
            dialog.Filter = "Database files (*.ldb)|*.ldb|All files (*.*)|*.*";
            dialog.FilterIndex = 1;
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                // The chosen path is kept in _fileName so that the next dialog starts with it.
                info.Path = _fileName = dialog.FileName;
                info.CreateNew = false;
                WriteLine("Opening '{0}'", info.Path);    
                return Database.Create(info);
            }
            // A cancelled dialog gives null; callers check for it, and a using block over null
            // disposes nothing.
            return null;
        }

        void WriteMessage(object sender, EventArgs e)
        {
            WriteLine(_message);
        }

        void WriteLine(string format, params object[] args)
        {
            WriteLine(String.Format(format, args));
        }

        void WriteLine(string line)
        {
            lock (_statusBox)
            {
                // Rebuilds the whole text and puts the caret at its end so ScrollToCaret keeps the
                // newest line in view.
                string text = _statusBox.Text + line + "\r\n";
                _statusBox.Text = text;
                _statusBox.SelectionStart = text.Length;
                _statusBox.ScrollToCaret();
            }
        }

        void ShowVersion()
        {
            uint version;
            string driverVersion;
            Database.GetDriverVersion(out version, out driverVersion);
            // {0} appears twice, so one number prints in decimal and then in hex: 26 gives
            // 26(0x1a).
            WriteLine("Driver Version: {0}(0x{0:x})", version);
            WriteLine("Driver: {0}", driverVersion);
        }

        void AddTest(string name)
        {
            _tasks.Add(new TestTask(new MessageHandler(OnMessage), name));
        }

        void AddAllTests()
        {
            // GetTestNames(false) is requested separately from the menu list built with
            // GetTestNames(true).
            foreach (string name in DatabaseUtils.GetTestNames(false))
                AddTest(name);
        }

        void AddTimer()
        {
            _tasks.Add(new TimerTask(new MessageHandler(OnMessage)));
        }

        void OnClearScreen(object sender, EventArgs e)
        {
            _statusBox.Text = String.Empty;
        }

        void OnDump(object sender, EventArgs args)
        {
            WriteLine("Dumping database...");
            try
            {
                // If the dialog is cancelled, nothing is dumped but "Dump complete" is still
                // written; only DatabaseException is caught here.
                using (Database database = OpenDatabase(new CreationInfo()))
                {
                    if (database != null)
                        DatabaseUtils.Dump(database);
                }
                WriteLine("Dump complete");
            }
            catch (DatabaseException e)
            {
                WriteLine("Dump failed: {0}", e.Message);
            }
        }

        void OnInfo(object sender, EventArgs e)
        {
            using (Database database = OpenDatabase(new CreationInfo()))
            {
                if (database != null)
                {
                    RuntimeInfo info = database.GetRuntimeInfo();
                    WriteLine(
                        "total bytes={0}\r\n"+
                        "total objects={1}\r\n"+
                        "free bytes={2}\r\n"+
                        "free blocks={3}\r\n"+
                        "used bytes={4}\r\n"+
                        "used blocks={5}\r\n"+
                        "catalog entries={6}\r\n",
                        info.TotalBytes,
                        info.TotalObjects,
                        info.FreeBytes,
                        info.FreeBlocks,
                        info.UsedBytes,
                        info.UsedBlocks,
                        info.CatalogEntries
                    );
                }
            }
        }

        void OnVerify(object sender, EventArgs e)
        {
            WriteLine("Verifying database...");

            CreationInfo info = new CreationInfo();
            info.Verify = true;
            // Opening with Verify set is the whole check; the empty block only disposes the
            // database.
            using (Database database = OpenDatabase(info))
            {
            }

            WriteLine("Verification complete");
        }

        void OnMessage(string message, bool error)
        {
            if (_closed) return;
            _message = (error ? "*** " : "") + message;
            // OnMessage is called from the worker thread, so the text is handed over through
            // _message and written by Invoke on the UI thread, which waits until WriteMessage has
            // run.
            Invoke(new EventHandler(WriteMessage));
            // After an error, the test in progress is aborted and the queued tests are dropped, so
            // one failure also ends an All or Torture run and its timer.
            if (error)
                _tasks.Clear();
        }

        void OnRunTest(object sender, EventArgs e)
        {
            MenuItem item = (MenuItem) sender;
            AddTest(item.Text);
        }

        void OnRunAllTests(object sender, EventArgs e)
        {
            AddAllTests();
            // The timer goes last, so it runs after every test queued here; its clock starts when
            // it is created, just after they are queued.
            AddTimer();
        }

        void OnStopClicked(object sender, EventArgs e)
        {
            // Only the queued work is dropped; the worker thread keeps waiting for later adds.
            _tasks.Clear();
            WriteLine("*** Aborted");
        }

        void OnTortureClicked(object sender, EventArgs e)
        {
            // Queues the full list 100 times, so with 10 tests, 1000 test tasks come before the
            // single timer.
            for (int i = 0; i < 100; ++i)
                AddAllTests();
            AddTimer();
        }

        void OnVersionClicked(object sender, EventArgs e)
        {
            ShowVersion();
        }

        protected override void OnLoad(EventArgs e)
        {
            ShowVersion();
            base.OnLoad(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Terminate stops the worker loop and aborts the current task, and then _closed
            // silences OnMessage.
            _tasks.Terminate();
            _closed = true;
            base.OnClosed(e);
        }
    }
}

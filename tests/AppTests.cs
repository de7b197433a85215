/*
 * Runs the program's main window against a test configuration and checks it end to end: the start
 * log, the Add, Edit and scan dialogs, connecting, listing and saving controllers, reloading the
 * configuration, state changes, the log view, log file rollover, saved settings and the OPC server
 * process. MainWindow is the xUnit class fixture: it points the data folder to a per-process temp
 * folder, writes a configuration without connections and runs MainForm on its own STA thread.
 * Every test shares that one window, reaches its private controls by reflection and reads them
 * through Ui on the window's thread. Tests that add a controller remove it again in finally, so
 * the next one starts with an empty list.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using ABB.Robotics.Paint.Logging;
using ici;
using IPSOPCServerApp;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The program's main window, opened once on a configuration without controllers and run by
    /// its own thread as Program.Main runs it.
    /// </summary>
    public sealed class MainWindow : IDisposable
    {
        /// <summary>
        /// The process id in the folder name keeps concurrent test runs apart.
        /// </summary>
        public static readonly string DataPath = Path.Combine(Path.GetTempPath(), "ips-opc-tests-" + Process.GetCurrentProcess().Id);
        public MainForm Form;

        public MainWindow()
        {
            Directory.CreateDirectory(DataPath);
            // Set before the window is made, since its Load creates this folder and starts the
            // server side with it.
            OPCServerApp.strIPSAppDataPath = DataPath;
            // A configuration with no connections, so the start logs "No controllers configured."
            // and the list begins empty.
            File.WriteAllText(ConfigFile, "<?xml version=\"1.0\"?><Config><Connections /></Config>");
            // Form is assigned on the new thread; the constructor waits below until its handle
            // exists, since Invoke needs the handle.
            var ui = new Thread(() => { Form = new MainForm(); Application.Run(Form); });
            // Windows Forms windows need a single-threaded apartment thread.
            ui.SetApartmentState(ApartmentState.STA);
            // A background thread doesn't keep the test process alive once the tests end.
            ui.IsBackground = true;
            ui.Start();
            Assert.True(Wait.For(() => Form != null && Form.IsHandleCreated));
            Assert.True(Logged("No controllers configured."));
            // A snapshot of the message column taken once, so later tests' messages can't change
            // what the start test reads.
            StartLog = Ui(() => Log.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text).ToArray());
        }

        /// <summary>The log as the window showed it once started.</summary>
        public readonly string[] StartLog;

        /// <summary>Runs the call on the window's thread.</summary>
        public T Ui<T>(Func<T> call)
        {
            // Invoke blocks until the call has run on the window's thread and hands back its
            // result, which the cast unboxes.
            return (T)Form.Invoke(call);
        }

        public static string ConfigFile { get { return Path.Combine(DataPath, "config.xml"); } }

        /// <summary>
        /// Reads a private instance field by name; a wrong name makes GetField return null and the
        /// call throw.
        /// </summary>
        public static T Get<T>(object owner, string field)
        {
            return (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>Reads the window until the condition holds, for up to ten seconds.</summary>
        public bool Pump(Func<bool> condition)
        {
            // Each check runs on the window's thread through Ui, so the condition may read
            // controls.
            return Wait.For(() => Ui(condition));
        }

        public ListView Controllers { get { return Get<ListView>(Form, "lvwControllers"); } }
        public ListView Log { get { return Get<ListView>(Form, "lvwLog"); } }

        /// <summary>
        /// The texts of every sub-item of one row, in column order: name, address, application,
        /// version, state.
        /// </summary>
        public string[] Row(int index)
        {
            return Ui(() => Controllers.Items[index].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray());
        }

        public bool Logged(string message)
        {
            // Sub-item 1 is the message column.
            return Pump(() => Log.Items.Cast<ListViewItem>().Any(i => i.SubItems[1].Text == message));
        }

        public void Dispose()
        {
            // Closing the form ends Application.Run, and with it the window's thread.
            Ui(() => { Form.Close(); return 0; });
        }
    }

    public class AppTests : IClassFixture<MainWindow>
    {
        readonly MainWindow w;

        /// <summary>
        /// xUnit hands the same fixture to every test in this class.
        /// </summary>
        public AppTests(MainWindow window)
        {
            w = window;
        }

        static XmlDocument Config()
        {
            var doc = new XmlDocument();
            doc.Load(MainWindow.ConfigFile);
            return doc;
        }

        /// <summary>Opens the Add dialog on the window's thread, fills it in and runs the call there.</summary>
        T Dialog<T>(string name, string address, Func<FrmSearchControllers, T> call)
        {
            // The dialog is built and shown without blocking on the window's thread, and disposed
            // when call returns, so call must do all its reading and clicking inside.
            return w.Ui(() =>
            {
                using (var dialog = new FrmSearchControllers(FrmSearchControllers.ActionMode.AddMode))
                {
                    dialog.Show(w.Form);
                    Text(dialog, "tbxConnectionName", name);
                    Text(dialog, "tbxAddress", address);
                    return call(dialog);
                }
            });
        }

        static void Text(Form dialog, string box, string text)
        {
            MainWindow.Get<TextBox>(dialog, box).Text = text;
        }

        static bool Enabled(Form dialog, string control)
        {
            return MainWindow.Get<Control>(dialog, control).Enabled;
        }

        /// <summary>
        /// Waits for the node to reach Deleted so the next test can't see the old connection.
        /// </summary>
        void Remove(string name)
        {
            ici.ips.IPS ips = OPCServerApp.FindIPS(name);
            OPCServerApp.RemoveConnection(ips, name, true);
            ips.Dispose();
            Assert.True(Wait.For(() => ips.MainNode.State == NodeState.Deleted));
        }

        [Fact]
        public void StartShowsTheWindowAndLogsVendorAndConfiguration()
        {
            Assert.True(w.Ui(() => w.Form.Visible));
            // The start log lists "No controllers configured." above the vendor line, the newest
            // message being on top.
            Assert.Equal(new[] { "No controllers configured.", "Vendor - " + Application.CompanyName }, w.StartLog.Where(m => m.StartsWith("Vendor") || m.EndsWith("configured.")));
            // The log file starts with the program's name, and a line reads severity, then source
            // (the window title), then the message.
            Assert.True(Wait.For(() => Directory.GetFiles(MainWindow.DataPath, "IPS OPC Server App*.log")
                .Any(log => File.ReadAllText(log).Contains("Application: IPS OPC Server: - No controllers configured."))));
        }

        [Fact]
        public void TheAddDialogChecksNameAndAddress()
        {
            // Steps: a name with "#" leaves Add disabled, a valid name and address enable it, a
            // three-part address disables it, and an empty name disables it, giving "False True
            // False False".
            string[] seen = Dialog("Line#1", "127.0.0.13", d =>
            {
                string warning = MainWindow.Get<Label>(d, "lblWarning").Text;
                bool invalidName = Enabled(d, "btnAddController");
                Text(d, "tbxConnectionName", "Line1");
                bool valid = Enabled(d, "btnAddController");
                Text(d, "tbxAddress", "127.0.13");
                bool shortAddress = Enabled(d, "btnAddController");
                Text(d, "tbxAddress", "127.0.0.13");
                Text(d, "tbxConnectionName", "");
                bool noName = Enabled(d, "btnAddController");
                return new[] { warning, invalidName + " " + valid + " " + shortAddress + " " + noName };
            });
            Assert.StartsWith("Controller names cannot include", seen[0]);
            Assert.Equal("False True False False", seen[1]);
        }

        [Fact]
        public void AddingConnectsListsAndSavesTheController()
        {
            Dialog("Line3", "127.0.0.13", d => { MainWindow.Get<Button>(d, "btnAddController").PerformClick(); return 0; });
            try
            {
                // The row arrives through OnServerEvent queued to the window's thread, so the list
                // is polled rather than read once.
                Assert.True(w.Pump(() => w.Controllers.Items.Count == 1));
                Assert.Equal(new[] { "Line3", "127.0.0.13", "SprayApp", "2.0.0.0", "Online" }, w.Row(0));
                XmlNode conn = Config().SelectSingleNode("/Config/Connections/Connection[@Name='Line3']");
                Assert.Equal("127.0.0.13", conn["Address"].InnerText);
                Assert.Equal("SprayApp", conn["IPSAppName"].InnerText);
                Assert.Equal("2.0.0.0", conn["IPSVersion"].InnerText);
                Assert.True(OPCServerApp.IsNameExists("Line3"));
                Assert.True(OPCServerApp.IsAddressExists("127.0.0.13"));
                // FindIPS finds "Line3" from "line3", so the name lookup ignores case; the node
                // path reads name, then port and address in braces.
                Assert.Equal("Line3 {eth1:127.0.0.13}", OPCServerApp.GetFriendlyNodePath(OPCServerApp.FindIPS("line3").MainNode));
            }
            finally
            {
                Remove("Line3");
            }
            // After removal the row is gone and the configuration holds no Connection element.
            Assert.True(w.Pump(() => w.Controllers.Items.Count == 0));
            Assert.Null(Config().SelectSingleNode("/Config/Connections/Connection"));
        }

        [Fact]
        public void ScanListsTheNodesFoundLeavingOutThoseAdded()
        {
            OPCServerApp.AddConnection("Line3", IPAddress.Parse("127.0.0.13"), true);
            try
            {
                string[] seen = Dialog("", "", d =>
                {
                    ListView found = MainWindow.Get<ListView>(d, "lvwScanControllers");
                    MainWindow.Get<Button>(d, "btnScanController").PerformClick();
                    string notAdded = string.Join(", ", found.Items.Cast<ListViewItem>().Select(i => i.Text + " " + i.SubItems[1].Text));
                    MainWindow.Get<CheckBox>(d, "DisplayCheckBox").Checked = false;
                    string label = MainWindow.Get<Label>(d, "lblScanResults").Text;
                    found.Items[1].Selected = true;
                    return new[] { notAdded, label, MainWindow.Get<TextBox>(d, "tbxAddress").Text };
                });
                // The scan counts four nodes, one more than the first listing, and selecting the
                // second row copies its address into the address box.
                Assert.Equal(new[] { "127.0.0.11 eth0:127.0.0.11, 127.0.0.12 eth0:127.0.0.12, 127.0.0.14 eth1:127.0.0.14", "Scan results: 4 Found", "127.0.0.12" }, seen);
            }
            finally
            {
                Remove("Line3");
            }
        }

        [Fact]
        public void EditShowsTheControllerWithTheAddressLocked()
        {
            string seen = w.Ui(() =>
            {
                // In edit mode the name and address come filled in, the address box is disabled,
                // and the button reads Apply and starts disabled.
                using (var d = new FrmSearchControllers(FrmSearchControllers.ActionMode.EditMode, "Line3", "127.0.0.13"))
                {
                    d.Show(w.Form);
                    return string.Join(" ", MainWindow.Get<TextBox>(d, "tbxConnectionName").Text, MainWindow.Get<TextBox>(d, "tbxAddress").Text,
                        Enabled(d, "tbxAddress"), Enabled(d, "btnAddController"), MainWindow.Get<Button>(d, "btnAddController").Text);
                }
            });
            Assert.Equal("Line3 127.0.0.13 False False Apply", seen);
        }

        [Fact]
        public void ConfiguredControllersReconnectAndUnreachableOnesAreReported()
        {
            // An unreachable address: loading reports failure and logs the network message, while
            // the version saved in the file still answers for that name with no IPS object.
            File.WriteAllText(MainWindow.ConfigFile, "<Config><Connections><Connection Name=\"Gone\"><Address>127.0.0.99</Address>" +
                "<IPSAppName>X</IPSAppName><IPSVersion>1</IPSVersion></Connection></Connections></Config>");
            Assert.False(OPCServerApp.LoadControllersFromConfigFile());
            Assert.True(w.Logged("Please check Network Connection."));
            Assert.Equal("1", OPCServerApp.GetIPSAppVersion(null, "Gone"));

            File.WriteAllText(MainWindow.ConfigFile, "<Config><Connections><Connection Name=\"Line3\"><Address>127.0.0.13</Address>" +
                "<IPSAppName>SprayApp</IPSAppName><IPSVersion>2.0.0.0</IPSVersion></Connection></Connections></Config>");
            Assert.True(OPCServerApp.LoadControllersFromConfigFile());
            Assert.True(w.Logged("Controller settings loaded."));
            Assert.True(w.Pump(() => w.Controllers.Items.Cast<ListViewItem>().Any(i => i.Text == "Line3")));

            // The connection is disposed and left Deleted; RefreshConnections must bring the row
            // back Online.
            ici.ips.IPS lost = OPCServerApp.FindIPS("Line3");
            lost.Dispose();
            Assert.True(Wait.For(() => lost.MainNode.State == NodeState.Deleted));
            OPCServerApp.RefreshConnections();
            Assert.True(w.Pump(() => w.Controllers.Items.Cast<ListViewItem>().Any(i => i.Text == "Line3" && i.SubItems[4].Text == "Online")));
            OPCServerApp.RemoveConnection(lost, "Line3", false);
            Remove("Line3");
        }

        [Fact]
        public void ControllerStateChangesUpdateItsRow()
        {
            OPCServerApp.AddConnection("Line3", IPAddress.Parse("127.0.0.13"), false);
            int changes = 0;
            // The handler runs on whatever thread raises the event, hence the counter is raised
            // with Interlocked.
            OPCServerApp.ServerEventHandler onChange = (ips, evt) => { if (evt == OPCServerApp.ServerEvent.Changed) Interlocked.Increment(ref changes); };
            OPCServerApp.OnServerEvent += onChange;
            try
            {
                // A reboot takes the node through at least two Changed events before its row shows
                // Online again.
                usercmd.execute(OPCServerApp.FindIPS("Line3").MainNode, "reboot");
                Assert.True(Wait.For(() => changes >= 2));
                Assert.True(w.Pump(() => w.Controllers.Items.Cast<ListViewItem>().Any(i => i.Text == "Line3" && i.SubItems[4].Text == "Online")));
                // Disposing the IPS keeps the row and shows its state as Deleted.
                OPCServerApp.FindIPS("Line3").Dispose();
                Assert.True(w.Pump(() => w.Controllers.Items.Cast<ListViewItem>().Any(i => i.Text == "Line3" && i.SubItems[4].Text == "Deleted")));
            }
            finally
            {
                // Unsubscribed first so the removal below doesn't reach this counter.
                OPCServerApp.OnServerEvent -= onChange;
                OPCServerApp.RemoveConnection(OPCServerApp.FindIPS("Line3"), "Line3", false);
            }
        }

        [Fact]
        public void LogShowsNewestFirstHidesDebugAndClears()
        {
            // The Debug message must not be shown; the Error one, logged last, must sit above the
            // Warning.
            Log.Msg(Log.Severity.Debug, "test", "hidden debug message");
            Log.Msg(Log.Severity.Warning, "test", "first message");
            Log.Msg(Log.Severity.Error, "test", "second message");
            Assert.True(w.Logged("second message"));
            Func<string[]> shown = () => w.Ui(() => w.Log.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text).ToArray());
            Assert.Equal(new[] { "second message", "first message" }, shown().Where(m => m.EndsWith(" message")));
            // The client node's friendly path is the program's name.
            Assert.Equal("IPSOPCServerApp", OPCServerApp.GetFriendlyNodePath(IciClientNode.Instance));

            // Shown on the window's own thread too; past 5000 rows the oldest, at the bottom, go.
            string[] rows = w.Ui(() =>
            {
                w.Log.Items.Clear();
                // 5001 rows put the list just past its limit before the two new messages arrive.
                w.Log.Items.AddRange(Enumerable.Range(0, 5001).Select(i => new ListViewItem(new[] { "", "old row message" })).ToArray());
                LogView.ShowMsg("", DateTime.Now, Log.Severity.Notice, "test", "older message");
                LogView.ShowMsg("", DateTime.Now, Log.Severity.Notice, "test", "newer message");
                return w.Log.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text).ToArray();
            });
            Assert.Equal(new[] { "newer message", "older message", "old row message" }, rows.Take(3));

            object view = MainWindow.Get<LogView>(w.Form, "m_logView");
            // clear_Click is private, so it is called by reflection on the window's thread with no
            // sender.
            w.Ui(() => view.GetType().GetMethod("clear_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(view, new object[] { null, EventArgs.Empty }));
            Assert.Empty(shown().Where(m => m.EndsWith(" message")));
        }

        [Fact]
        public void TheLogFileIsCopiedAsideAndRestartedPast3MB()
        {
            // Thirty messages of 100,000 characters write about three million characters, enough
            // to pass the size limit in each round below.
            string big = new string('x', 100000);
            string log = Path.Combine(MainWindow.DataPath, "IPS OPC Server App.log");
            // A log that can't be copied aside nor deleted, its folder locked, is emptied instead
            // and logging goes on. The file is read once the window shows a later message, as
            // messages reach the window and the file in turn.
            Func<string, int> chattr = flag => { var p = Process.Start("chattr", flag + " " + MainWindow.DataPath); p.WaitForExit(); return p.ExitCode; };
            Assert.Equal(0, chattr("+i"));
            try
            {
                for (int i = 0; i < 30; i++)
                    Log.Msg(Log.Severity.Notice, "test", big);
                Log.Msg(Log.Severity.Notice, "test", "written while the folder is locked");
                Log.Msg(Log.Severity.Notice, "test", "past the locked folder");
                Assert.True(w.Logged("past the locked folder"));
            }
            finally
            {
                // Cleared in finally so later tests can write the folder again.
                chattr("-i");
            }
            Assert.Contains("written while the folder is locked", File.ReadAllText(log));

            for (int i = 0; i < 30; i++)
                Log.Msg(Log.Severity.Notice, "test", big);
            Log.Msg(Log.Severity.Notice, "test", "after the limit");
            Log.Msg(Log.Severity.Notice, "test", "past the limit");
            Assert.True(w.Logged("past the limit"));
            // Only the second round leaves a copy, so exactly one dated copy exists.
            Assert.Single(Directory.GetFiles(MainWindow.DataPath, "IPS OPC Server App-*.log"));
            string text = File.ReadAllText(log);
            Assert.Contains("after the limit", text);
            Assert.Contains("Log file was truncated as the file size was > 3 MB", text);
            // The restarted file holds only the truncation note and the later messages, under
            // 10,000 bytes.
            Assert.True(new FileInfo(log).Length < 10000);
        }

        [Fact]
        public void LanguageAndPollTimeAreKeptInTheConfiguration()
        {
            // Saving also makes the language the current thread's UI culture, and both load calls
            // then restore "de" from the file over "fr".
            OPCServerApp.Language = "de";
            OPCServerApp.SaveLanguageToConfigFile();
            Assert.Equal("de", Config().SelectSingleNode("/Config/IpsOPCServer/Language").InnerText);
            Assert.Equal("de", Thread.CurrentThread.CurrentUICulture.Name);
            OPCServerApp.Language = "fr";
            OPCServerApp.LoadSettingsFromConfigFile();
            Assert.Equal("de", OPCServerApp.Language);
            OPCServerApp.Language = "fr";
            OPCServerApp.LoadLanguageFromConfigFile();
            Assert.Equal("de", OPCServerApp.Language);

            OPCServerApp.PollTime = "500";
            OPCServerApp.SaveCommunicationToConfigFile();
            Assert.Equal("500", Config().SelectSingleNode("/Config/IpsOPCServer/SubScrPollTime").InnerText);

            // The language element names no known culture, and the UI culture is then expected to
            // be "en".
            File.WriteAllText(MainWindow.ConfigFile, "<Config><IpsOPCServer><Language>no-such-language-xx</Language>");
            OPCServerApp.LoadSettingsFromConfigFile();
            Assert.Equal("en", Thread.CurrentThread.CurrentUICulture.Name);
            File.Delete(MainWindow.ConfigFile);
            // With no configuration file, loading controllers reports failure.
            Assert.False(OPCServerApp.LoadControllersFromConfigFile());
        }

        [Fact]
        public void TheOpcServerIsStartedOnceAndEndedOnExit()
        {
            string folder = Path.GetDirectoryName(typeof(AppTests).Assembly.Location);
            // Started twice, yet only one IPSOPC process may run, and Terminate has ended it by
            // the time it returns.
            OPCServerApp.StartOPCServer(folder);
            OPCServerApp.StartOPCServer(folder);
            Assert.True(Wait.For(() => Process.GetProcessesByName("IPSOPC").Length == 1));
            OPCServerApp.Terminate();
            Assert.Empty(Process.GetProcessesByName("IPSOPC"));
        }
    }
}

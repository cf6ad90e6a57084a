/*
 * Sets up one run of the tray program against a StandIn server: fresh install and project folders,
 * seven sample files, registry keys for the project paths and the default browser, and on request
 * a sign-in file and a notification address. The constructor sets Program's static appConfig and
 * googleConfig, and Run sets Program.appContext, so these statics hold whichever AppRun was built
 * or run last. Run queues the whole program run on the one shared UI thread and takes the Steps in
 * order from a polling timer. Exceptions from steps, the timeout and Application.ThreadException
 * collect in Errors, which Run asserts is empty after the program exits.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using DALRITRO.Helpers;
using DALRITRO.Helpers.Windows;
using Microsoft.Win32;
using Xunit;

namespace SolroNor.Tests
{
    /// <summary>
    /// Runs the tray program as Program.Main joins it: the registry seeded as
    /// stubs/seed-registry.sh seeds it (in this process, as Mono's registry keeps each process's
    /// own copy of a key once read), Program's settings set, the context created and run. A timer
    /// on the UI thread takes each step when its condition holds, then stops the worker and exits.
    /// </summary>
    public sealed class AppRun
    {
        public const string Version = "SolroNor/Version: IxraRix2019/";
        public readonly string Install = StandIn.NewFolder();
        public readonly string Projects = StandIn.NewFolder();
        /// <summary>
        /// Filled from the timer's catch and from OnThreadException; Run fails with all of them
        /// joined.
        /// </summary>
        public readonly List<Exception> Errors = new List<Exception>();

        public AppRun(StandIn google, bool signedIn = true, string email = null)
        {
            Directory.CreateDirectory(Path.Combine(Install, "User"));
            Directory.CreateDirectory(Path.Combine(Install, "Logs"));
            // Each file's content is "content of " plus its relative path, so a test can tell
            // copies apart. The deepest file, jaw-v1.prt, sits four folders below Shop.
            foreach (var file in new[] { "Shop/readme.txt", "Shop/Programs/op10.nc", "Shop/Parts/bracket.prt", "Shop/Parts/Fixtures/jaw.prt",
                "Shop/Parts/Fixtures/Old/jaw-v1.prt", "Molds/base.prt", "Molds/Cavity/Inserts/insert.prt" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Local(file)));
                File.WriteAllText(Local(file), "content of " + file);
            }
            // Clears the keys of any earlier run in this process first; the false argument makes a
            // missing key no error.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\IxraRix", false);
            Registry.CurrentUser.CreateSubKey(@"SOFTWARE\IxraRix\SolroNor").SetValue("InstallPath", Install);
            var paths = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\IxraRix\IxraRix2019\Paths");
            paths.SetValue("ShopPath", Local("Shop"));
            paths.SetValue("MoldPath", Local("Molds"));
            Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
            // The http UserChoice names a ProgId whose open command runs StandIn.BrowserPath with
            // the URL as %1.
            Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\Shell\Associations\URLAssociations\http\UserChoice").SetValue("ProgId", "StandInBrowserURL");
            Registry.ClassesRoot.CreateSubKey(@"StandInBrowserURL\shell\open\command").SetValue(null, "\"" + StandIn.BrowserPath + "\" \"%1\"");
            RegKeys.AddToSolroNor("Registered On", DateTime.Now.ToString());
            if (signedIn) { google.SignIn(UserPath("scauth.json")); }
            // With email null no scpref.json is written, so Preferences.GetPreferences falls back
            // to an empty address and an empty delay.
            if (email != null) { AppShared.WriteJsonToFile(new SCPref { notificationEmail = email, delay = "" }, UserPath("scpref.json")); }
            Program.appConfig = new AppConfig { NotificationServiceUrl = google.Url + "/notify.php" };
            Program.googleConfig = google.Config();
        }

        public CustomApplicationContext Context { get; private set; }
        public string Log => Text("logTextBox");
        public string Summary => Text("summaryLabel");

        public string UserPath(string name) => Path.Combine(Install, "User", name);
        public string Local(string relative) => Path.Combine(Projects, relative);
        /// <summary>
        /// The text is escaped, so it matches literally; non-overlapping occurrences in the whole
        /// log are counted.
        /// </summary>
        public int Count(string text) => Regex.Matches(Log, Regex.Escape(text)).Count;

        public string Text(string controlName)
        {
            return FindControl(Context.FormMain, controlName).Text;
        }

        public static Control FindControl(Form form, string controlName)
        {
            // Searches nested controls too; Single throws when no control, or more than one, has
            // that name.
            return form.Controls.Find(controlName, true).Single();
        }

        public T Field<T>(string name)
        {
            // Reads a private instance field of the running context; a wrong name gives null from
            // GetField and a NullReferenceException, and a wrong T fails the cast.
            return (T)typeof(CustomApplicationContext).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Context);
        }

        /// <summary>Answers the sign-in dialog once it shows.</summary>
        public static Step Answer(DialogResult result)
        {
            // The assignment is queued with BeginInvoke, so it runs after the current tick
            // returns; setting DialogResult on a modal form closes it.
            return new Step(() => Popup() != null, () => { var popup = Popup(); popup.BeginInvoke((Action)(() => popup.DialogResult = result)); });
        }

        public Step WhenLogged(string text, int times, Action then)
        {
            // times counts across the whole log, so times 2 waits for the second occurrence,
            // whatever came before this step.
            return new Step(() => Count(text) >= times, then);
        }

        public void Run(params Step[] steps)
        {
            var done = new ManualResetEvent(false);
            UiThread.Add(() =>
            {
                Application.ThreadException += OnThreadException;
                Context = new CustomApplicationContext();
                Program.appContext = Context;
                int next = 0;
                // One three-minute deadline covers all remaining steps together, not each step.
                DateTime deadline = DateTime.Now.AddMinutes(3);
                // Steps that are due at once are taken before the message loop starts.
                while (next < steps.Length && steps[next].When()) { steps[next++].Then(); }
                var timer = new System.Windows.Forms.Timer { Interval = 200 };
                timer.Tick += (s, e) =>
                {
                    // Stopped while a tick runs so that a slow step cannot start another tick; it
                    // restarts only while steps remain or the worker is still busy.
                    timer.Stop();
                    try
                    {
                        while (next < steps.Length && steps[next].When()) { steps[next++].Then(); }
                        if (next < steps.Length && DateTime.Now > deadline) { throw new TimeoutException("Step " + next + " never came. Log:\n" + Log); }
                    }
                    catch (Exception ex)
                    {
                        Errors.Add(ex);
                        // Jumping past the last step sends the run straight to stopping the worker
                        // and exiting.
                        next = steps.Length;
                    }
                    var worker = Field<BackgroundWorker>("worker");
                    if (next < steps.Length) { timer.Start(); }
                    else if (worker.IsBusy)
                    {
                        // Stopped before the exit, so no pass outlives the test.
                        worker.CancelAsync();
                        // The timer keeps polling after cancel and pause until IsBusy is false,
                        // and only then calls exitMe.
                        Field<ManualResetEvent>("pause").Set();
                        timer.Start();
                    }
                    else { Context.exitMe(); }
                };
                timer.Start();
                // Blocks this thread until the context exits; only then is the handler removed and
                // done signalled.
                Application.Run(Context);
                Application.ThreadException -= OnThreadException;
                done.Set();
            });
            // Five minutes leaves room beyond the three-minute step deadline for the worker to
            // stop and the program to exit.
            Assert.True(done.WaitOne(TimeSpan.FromMinutes(5)), "the program did not exit");
            Assert.True(Errors.Count == 0, string.Join(Environment.NewLine, Errors));
        }

        private void OnThreadException(object sender, ThreadExceptionEventArgs e)
        {
            Errors.Add(e.Exception);
        }

        /// <summary>
        /// Mono's Windows Forms runs message loops on one thread only, so every run takes turns on
        /// this one.
        /// </summary>
        private static readonly BlockingCollection<Action> UiThread = StartUiThread();

        private static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            // Actions run one at a time in queue order. IsBackground keeps the thread from holding
            // the test process open, and STA is the apartment Windows Forms needs.
            var thread = new Thread(() => { foreach (var action in work.GetConsumingEnumerable()) { action(); } }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        private static PopupAuth Popup()
        {
            // Only a visible PopupAuth counts, so a dialog that is created but not yet shown does
            // not trigger Answer.
            return Application.OpenForms.OfType<PopupAuth>().FirstOrDefault(f => f.Visible);
        }
    }

    public class Step
    {
        public Step(Func<bool> when, Action then)
        {
            When = when;
            Then = then;
        }

        public Func<bool> When { get; }
        public Action Then { get; }
    }
}

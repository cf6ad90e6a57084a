/*
 * Each test builds an AppRun on a StandIn Google service and hands AppRun.Run a chain of steps. A
 * Step pairs a condition with an action, WhenLogged waits for a log message to have appeared a
 * given number of times, and Answer replies to the sign-in dialog. The actions call the context's
 * handlers, such as signIn, restartMe, pauseMe and logout, and change files on disk or in Drive
 * between passes. After the run, the assertions read the saved JSON files, the registry, the tray
 * menu and the mails in the service's Outbox. Drive, Menu and Mails are the shared readers for
 * those checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DALRITRO.Helpers;
using DALRITRO.Helpers.Google;
using DALRITRO.Helpers.Windows;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SolroNor.Tests
{
    /// <summary>
    /// The tray program's jobs, each run through CustomApplicationContext against the Google
    /// stand-in and a seeded registry.
    /// </summary>
    public class ContextTests
    {
        [Fact]
        public void SignIn_CancelOnFirstRunKeepsRunning_ThenSignInSignsInAndFillsTheEmail()
        {
            using (var google = new StandIn())
            {
                // Starting with no saved account and no "Registered On" value puts the program on
                // its first-run path, where it asks to sign in before any sync.
                var app = new AppRun(google, signedIn: false);
                RegKeys.RemoveFromSolroNor("Registered On");
                string[] menuSignedOut = null;
                bool mainMenuSignedOut = false;
                Thread uiThread = null;
                var menuThreads = new List<Thread>();
                app.Run(
                    new Step(() => true, () =>
                    {
                        // The first step only records the UI thread and hooks VisibleChanged on
                        // both Sign In items, so every later visibility change adds the thread it
                        // ran on to menuThreads.
                        uiThread = Thread.CurrentThread;
                        app.Context.FormMain.signInToolStripMenuItem.VisibleChanged += (s, e) => menuThreads.Add(Thread.CurrentThread);
                        app.Field<NotifyIcon>("notifyIcon").ContextMenuStrip.Items["SignIn"].VisibleChanged += (s, e) => menuThreads.Add(Thread.CurrentThread);
                    }),
                    AppRun.Answer(DialogResult.Cancel),
                    app.WhenLogged("Backup to cloud was canceled", 1, () =>
                    {
                        // Read before signIn runs, so these capture the signed-out menus, which
                        // lack Logout and Pause.
                        menuSignedOut = Menu(app);
                        mainMenuSignedOut = app.Context.FormMain.signInToolStripMenuItem.Available
                            && !app.Context.FormMain.logoutToolStripMenuItem.Available && !app.Context.FormMain.pauseToolStripMenuItem.Available;
                        // Calling signIn from the step brings the dialog up again; the next step
                        // answers it with OK, which leads to the full sync awaited last.
                        app.Context.signIn();
                    }),
                    AppRun.Answer(DialogResult.OK),
                    app.WhenLogged("Full sync complete", 1, () => { }));

                Assert.Equal(new[] { "Open", "Sign In", "Restart", "Exit" }, menuSignedOut);
                Assert.True(mainMenuSignedOut);
                // The worker has the menus changed on the UI thread that owns them.
                Assert.NotEmpty(menuThreads);
                Assert.All(menuThreads, x => Assert.Same(uiThread, x));
                // The saved account keeps the access token's safe copy in a form that differs from
                // the raw token, and the refresh token's safe copy is exactly its EncodedSecret.
                var auth = AppShared.ReadJsonFromFile<SCAuth>(app.UserPath("scauth.json"));
                Assert.Equal(StandIn.Email, auth.email);
                Assert.NotEqual(auth.access_token, auth.access_token_safe);
                Assert.Equal(CustomEncoding.EncodedSecret(auth.refresh_token), auth.refresh_token_safe);
                Assert.False(app.Context.FormMain.signInToolStripMenuItem.Available);
                Assert.True(app.Context.FormMain.logoutToolStripMenuItem.Available);
                // Signing in fills the notification address in scpref.json with the account's own
                // address.
                Assert.Equal(StandIn.Email, AppShared.ReadJsonFromFile<SCPref>(app.UserPath("scpref.json")).notificationEmail);
            }
        }

        [Fact]
        public void FullSync_SendsTheNewerSideEachWay_CountsOnce_RecordsAll_AndRestartRunsItAgain()
        {
            using (var google = new StandIn())
            {
                // The email argument becomes the notification address, so both sync mails asserted
                // below go to it.
                var app = new AppRun(google, email: "owner@example.com");
                string[] menu = null;
                string firstPass = null;
                string cloudOnlyId = null;
                app.Run(
                    app.WhenLogged("Full sync complete", 1, () =>
                    {
                        menu = Menu(app);
                        firstPass = app.Log;
                        // Four changes are made between the first and second full pass: the readme
                        // is edited here, bracket.prt is edited in Drive, cloud.prt exists only in
                        // Drive, and Molds/Cloud is a new Drive folder.
                        File.WriteAllText(app.Local("Shop/readme.txt"), "changed on this computer");
                        var drive = Drive(google, app);
                        StandIn.ChangeInDrive(drive, google.DriveId(AppRun.Version + "Shop/Parts/bracket.prt"), "changed in Drive");
                        drive.UploadFile(google.DriveId(AppRun.Version + "Shop/Parts"), "cloud.prt", "", false, Encoding.UTF8.GetBytes("only in Drive"));
                        drive.CreateFolder(google.DriveId(AppRun.Version + "Molds"), "Cloud");
                        // restartMe starts a second full pass, which the next step waits for as
                        // the second "Full sync complete".
                        app.Context.restartMe();
                    }),
                    app.WhenLogged("Full sync complete", 2, () => cloudOnlyId = google.DriveId(AppRun.Version + "Shop/Parts/cloud.prt")),
                    new Step(() => app.Summary.StartsWith("On demand sync last checked in"), () => { }));

                Assert.Equal(new[] { "Open", "Logout", "Pause", "Restart", "Exit" }, menu);
                Assert.Contains("The sync completed in ", firstPass);
                // On the first pass every seeded item is new: 8 folders and 7 files.
                Assert.Contains("8 folders (8 new, 0 synced to cloud, 0 synced from cloud, 0 skipped, 0 errors) and "
                    + "7 files (7 new, 0 synced to cloud, 0 synced from cloud, 0 skipped, 0 errors) were synchronzied with the cloud.", firstPass);
                // On the second pass the files split as 1 up (readme) + 1 down (bracket) + 5
                // skipped = 7, the same total as the first pass.
                Assert.Contains("8 folders (0 new, 1 synced to cloud, 0 synced from cloud, 7 skipped, 0 errors) and "
                    + "7 files (0 new, 1 synced to cloud, 1 synced from cloud, 5 skipped, 0 errors)", app.Log);

                var localFiles = Directory.GetFiles(app.Projects, "*", SearchOption.AllDirectories).OrderBy(x => x).ToList();
                // The seven seeded files plus cloud.prt brought down from Drive.
                Assert.Equal(8, localFiles.Count);
                Assert.Contains(app.Local("Shop/Parts/Fixtures/Old/jaw-v1.prt"), localFiles);
                // Every local file maps to a Drive path made of AppRun.Version and its path under
                // Projects; the Drive listing is narrowed to the names of local files so folders
                // drop out before comparing.
                Assert.Equal(localFiles.Select(x => AppRun.Version + x.Substring(app.Projects.Length + 1)),
                    google.DriveFiles().Select(x => x.Key).Where(x => localFiles.Any(y => x.EndsWith(Path.GetFileName(y)))).OrderBy(x => x));
                Assert.Equal("changed on this computer", google.DriveContent(AppRun.Version + "Shop/readme.txt"));
                Assert.Equal("changed in Drive", File.ReadAllText(app.Local("Shop/Parts/bracket.prt")));
                Assert.Equal("only in Drive", File.ReadAllText(app.Local("Shop/Parts/cloud.prt")));
                // Brought down, it is not sent up again by the on-demand pass.
                Assert.Equal(cloudOnlyId, google.DriveId(AppRun.Version + "Shop/Parts/cloud.prt"));
                Assert.True(Directory.Exists(app.Local("Molds/Cloud")));
                // scfiles.json holds one record per local file, matched by full path.
                Assert.Equal(localFiles, AppShared.ReadJsonFromFile<List<CloudSyncFile>>(app.UserPath("scfiles.json")).Select(x => x.LocalFile.FullName).OrderBy(x => x));

                // Running the program registers the installed SolroNor.exe for startup under the
                // app name.
                Assert.Equal(Path.Combine(app.Install, "SolroNor.exe"), RegKeys.GetFromStartup(AppShared.APP_NAME));
                var mails = Mails(google);
                // One mail per full pass, the first worded as the first sync and the second as
                // another.
                Assert.Equal(new[] { "owner@example.com", "owner@example.com" }, mails.Select(x => (string)x["recipient"]));
                Assert.Contains("your first", (string)mails[0]["body"]);
                Assert.Contains("another", (string)mails[1]["body"]);
                // Exit took the icon away.
                Assert.Null(app.Field<NotifyIcon>("notifyIcon"));
            }
        }

        [Fact]
        public void OnDemandSync_BringsNewChangedRenamedAndDeletedFilesAcrossBothWays_AndLeavesWhatCameDown()
        {
            using (var google = new StandIn())
            {
                var app = new AppRun(google);
                string firstCheck = null;
                // Paths that have to arrive from Drive: one new there, one changed there and one
                // renamed there.
                string[] cameDown = { "Shop/Parts/new-there.prt", "Shop/Parts/bracket.prt", "Molds/Cavity/Inserts/insert-2.prt" };
                string[] idsAfterFirstCheck = null;
                app.Run(
                    app.WhenLogged("Full sync complete", 1, () =>
                    {
                        // Three local changes and four Drive changes, made after the first full
                        // pass so the on-demand pass has to carry each one across.
                        File.WriteAllText(app.Local("Shop/new-here.txt"), "new here");
                        File.WriteAllText(app.Local("Shop/readme.txt"), "changed here, longer");
                        File.Delete(app.Local("Molds/base.prt"));
                        var drive = Drive(google, app);
                        drive.UploadFile(google.DriveId(AppRun.Version + "Shop/Parts"), "new-there.prt", "", false, Encoding.UTF8.GetBytes("new there"));
                        StandIn.ChangeInDrive(drive, google.DriveId(AppRun.Version + "Shop/Parts/bracket.prt"), "changed there, longer");
                        drive.DeleteFile(google.DriveId(AppRun.Version + "Shop/Parts/Fixtures/jaw.prt"));
                        drive.RenameFile(google.DriveId(AppRun.Version + "Molds/Cavity/Inserts/insert.prt"), "insert-2.prt");
                    }),
                    new Step(() => app.Summary.StartsWith("On demand sync last checked in"), () =>
                    {
                        firstCheck = app.Summary;
                        // Drive ids of the files that came down, taken after the first on-demand
                        // check so a later pass can be shown not to upload them again.
                        idsAfterFirstCheck = cameDown.Select(x => google.DriveId(AppRun.Version + x)).ToArray();
                    }),
                    new Step(() => app.Summary.StartsWith("On demand sync last checked in") && app.Summary != firstCheck, () => { }));

                // A pass later, what came down has not been sent up again, and the rename stands.
                Assert.Equal(idsAfterFirstCheck, cameDown.Select(x => google.DriveId(AppRun.Version + x)));
                // The rename in Drive moves the local file to the new name with its seeded
                // content, and neither side keeps the old name.
                Assert.Equal("content of Molds/Cavity/Inserts/insert.prt", File.ReadAllText(app.Local("Molds/Cavity/Inserts/insert-2.prt")));
                Assert.False(File.Exists(app.Local("Molds/Cavity/Inserts/insert.prt")));
                Assert.Null(google.DriveId(AppRun.Version + "Molds/Cavity/Inserts/insert.prt"));

                Assert.Equal("new there", File.ReadAllText(app.Local("Shop/Parts/new-there.prt")));
                Assert.Equal("changed there, longer", File.ReadAllText(app.Local("Shop/Parts/bracket.prt")));
                Assert.False(File.Exists(app.Local("Shop/Parts/Fixtures/jaw.prt")));
                Assert.Equal("new here", google.DriveContent(AppRun.Version + "Shop/new-here.txt"));
                Assert.Equal("changed here, longer", google.DriveContent(AppRun.Version + "Shop/readme.txt"));
                var drivePaths = google.DriveFiles().Select(x => x.Key).ToList();
                Assert.DoesNotContain(AppRun.Version + "Molds/base.prt", drivePaths);
                // No Drive path appears twice, so nothing was uploaded beside a file already
                // there.
                Assert.Equal(drivePaths.Distinct().Count(), drivePaths.Count);
                // The saved file list gains both new files and loses both deleted ones.
                var recorded = AppShared.ReadJsonFromFile<List<CloudSyncFile>>(app.UserPath("scfiles.json")).Select(x => x.LocalFile.FullName).ToList();
                Assert.Contains(app.Local("Shop/new-here.txt"), recorded);
                Assert.Contains(app.Local("Shop/Parts/new-there.prt"), recorded);
                Assert.DoesNotContain(app.Local("Molds/base.prt"), recorded);
                Assert.DoesNotContain(app.Local("Shop/Parts/Fixtures/jaw.prt"), recorded);
            }
        }

        [Fact]
        public void PauseHoldsTheSyncUntilResume_LogoutSignsOut_AndSignInAsksAgain()
        {
            using (var google = new StandIn())
            {
                var app = new AppRun(google);
                // MaxValue keeps the next step's condition false until the pause has run and set
                // the time.
                DateTime pausedAt = DateTime.MaxValue;
                // Starts true so the assertion fails if the check after the pause never runs.
                bool syncedWhilePaused = true;
                app.Run(
                    new Step(() => true, () => { app.Context.pauseMe(); pausedAt = DateTime.Now; }),
                    new Step(() => DateTime.Now > pausedAt.AddSeconds(5), () =>
                    {
                        // Five seconds after pausing, the log must not yet show a full sync
                        // starting; resuming then lets the pass go on.
                        syncedWhilePaused = app.Log.Contains("Starting full sync");
                        app.Context.resumeMe();
                    }),
                    app.WhenLogged("Full sync complete", 1, () => app.Context.logout()),
                    new Step(() => true, () => app.Context.signIn()),
                    AppRun.Answer(DialogResult.Cancel),
                    app.WhenLogged("Backup to cloud was canceled", 2, () => { }));

                Assert.False(syncedWhilePaused);
                Assert.Contains("User logged out", app.Log);
                // Logging out removes the saved account file and brings back Sign In without
                // Pause.
                Assert.False(File.Exists(app.UserPath("scauth.json")));
                Assert.True(app.Context.FormMain.signInToolStripMenuItem.Available);
                Assert.False(app.Context.FormMain.pauseToolStripMenuItem.Available);
            }
        }

        [Fact]
        public void Windows_MainPreferencesAndPaths_AnUncheckedFolderStaysOutOfTheFullSyncUntilCheckedAgain()
        {
            using (var google = new StandIn())
            {
                var app = new AppRun(google, email: "owner@example.com");
                // Written into Programs while it is unchecked, so its Drive id shows whether the
                // full pass left that folder out.
                string newFile = AppRun.Version + "Shop/Programs/op20.nc";
                bool leftOut = false;
                app.Run(
                    app.WhenLogged("Full sync complete", 1, () =>
                    {
                        // The main form and Preferences are opened through their handlers; the
                        // email field shows the current notification address before it is changed
                        // and saved.
                        app.Context.ShowForm1();
                        Assert.True(app.Context.FormMain.Visible);
                        app.Context.ShowPreferences();
                        var preferences = Application.OpenForms.OfType<Preferences>().Single();
                        Assert.Equal("owner@example.com", AppRun.FindControl(preferences, "emailTextBox").Text);
                        AppRun.FindControl(preferences, "emailTextBox").Text = "boss@example.com";
                        ((Button)AppRun.FindControl(preferences, "saveButton")).PerformClick();
                        // Unchecking Programs and saving happen before the restart, so the second
                        // full pass runs with the folder excluded.
                        CheckPrograms(false);
                        File.WriteAllText(app.Local("Shop/Programs/op20.nc"), "G1 X5");
                        app.Context.restartMe();
                    }),
                    app.WhenLogged("Full sync complete", 2, () =>
                    {
                        // After the second pass the new file has no Drive id, meaning it was not
                        // uploaded.
                        leftOut = google.DriveId(newFile) == null;
                        // Checking Programs again and restarting makes the third pass upload
                        // op20.nc.
                        CheckPrograms(true);
                        app.Context.restartMe();
                    }),
                    app.WhenLogged("Full sync complete", 3, () => { }));

                Assert.True(leftOut);
                Assert.Equal("G1 X5", google.DriveContent(newFile));
                // The saved address replaced the account's one, and the last mail went to it.
                Assert.Equal("boss@example.com", AppShared.ReadJsonFromFile<SCPref>(app.UserPath("scpref.json")).notificationEmail);
                Assert.Equal("boss@example.com", (string)Mails(google).Last()["recipient"]);
            }

            // Opens the Paths form through Program.appContext, expects a single version node,
            // finds the Shop folder by a label ending in "/Shop", sets the Programs child's check
            // box and saves; that check state decides whether the full pass includes the folder.
            void CheckPrograms(bool active)
            {
                Program.appContext.ShowPaths();
                var paths = Application.OpenForms.OfType<Paths>().Single();
                var version = ((TreeView)AppRun.FindControl(paths, "pathsTreeView")).Nodes.Cast<TreeNode>().Single();
                // The tree's only root node is labelled with the version name from the seeded
                // registry.
                Assert.Equal("Version: IxraRix2019", version.Text);
                var shop = version.Nodes.Cast<TreeNode>().Single(x => x.Text.EndsWith("/Shop"));
                shop.Nodes.Cast<TreeNode>().Single(x => x.Text == "Programs").Checked = active;
                ((Button)AppRun.FindControl(paths, "saveButton")).PerformClick();
            }
        }

        [Fact]
        public void Notifications_NewComputerOnTheFirstRun_ToTheAccountWithNoPreferences_AndSyncErrorWhenAPassFails()
        {
            using (var google = new StandIn())
            {
                var app = new AppRun(google);
                // With no "Registered On" value the first run counts as a new computer, which the
                // first mail below reports.
                RegKeys.RemoveFromSolroNor("Registered On");
                // Drive does not answer, so a pass fails: first before any preferences are loaded.
                var noDrive = google.Config(driveUrl: "http://127.0.0.1:" + Comms.GetRandomUnusedPort());
                Program.googleConfig = noDrive;
                app.Run(
                    app.WhenLogged("An error occurred", 1, () =>
                    {
                        // Restoring the working config and restarting lets a full pass complete
                        // and save the account's address.
                        Program.googleConfig = google.Config();
                        app.Context.restartMe();
                    }),
                    app.WhenLogged("Full sync complete", 1, () =>
                    {
                        // Pointing at the dead port again makes the next pass fail for the second
                        // error.
                        Program.googleConfig = noDrive;
                        app.Context.restartMe();
                    }),
                    app.WhenLogged("An error occurred", 2, () => { }));

                // The notice logged on the first failure carries no address, since none has been
                // loaded at that point.
                Assert.Contains("Notification sent to .", app.Log);
                // Three mails in order: new computer, sync complete and sync error, with the types
                // debug, sync and error.
                Assert.Equal(new[] { " - New Computer", " - Sync Complete", " - Sync Error" }.Select(x => AppShared.APP_NAME + x),
                    Mails(google).Select(x => (string)x["subject"]));
                Assert.Equal(new[] { "debug", "sync", "error" }, Mails(google).Select(x => (string)x["type"]));
                // With no scpref.json, the account's address saved on the first full pass takes every notice from then on.
                Assert.All(Mails(google), x => Assert.Equal(StandIn.Email, (string)x["recipient"]));
                // The last error notice in the log names the account's address.
                Assert.Contains("Notification sent to " + StandIn.Email + ".", app.Log.Substring(app.Log.LastIndexOf("An error occurred")));
                // A failed pass leaves a "Last Sync Error" value under the SolroNor key.
                Assert.True(RegKeys.IsInSolroNor("Last Sync Error"));

                // Quotes, backslashes and line breaks in a notice reach the service as written.
                new Notifications(Notifications.NotificationType.Error, StandIn.Email, "Error in \"Op B\"",
                    new[] { @"C:\Projects\Op ""B""", "line one\nline two" }, new[] { "<p>" }, false).Send();
                // Each entry of the lines array is wrapped in the given "<p>" and a matching
                // "</p>", so two lines give "<p>…</p><p>…</p>".
                Assert.Equal(new[] { "Error in \"Op B\"", "<p>C:\\Projects\\Op \"B\"</p><p>line one\nline two</p>" },
                    new[] { (string)Mails(google).Last()["subject"], (string)Mails(google).Last()["body"] });
            }
        }

        /// <summary>
        /// Builds a Drive client from the account the app saved, so changes made through it come
        /// from the same signed-in user.
        /// </summary>
        private static GoogleDriveActions Drive(StandIn google, AppRun app)
        {
            return new GoogleDriveActions(new GoogleAuth(google.Config(), app.UserPath("scauth.json")).GetAuth());
        }

        /// <summary>
        /// Texts of the tray menu items now shown; hidden items fail Available and separators are
        /// left out.
        /// </summary>
        private static string[] Menu(AppRun app)
        {
            return app.Field<NotifyIcon>("notifyIcon").ContextMenuStrip.Items.Cast<ToolStripItem>()
                .Where(x => x.Available && !(x is ToolStripSeparator)).Select(x => x.Text).ToArray();
        }

        /// <summary>
        /// The Outbox holds one JSON object per line; blank lines are skipped.
        /// </summary>
        private static List<JObject> Mails(StandIn google)
        {
            return google.Outbox.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(JObject.Parse).ToList();
        }
    }
}

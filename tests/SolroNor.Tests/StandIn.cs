/*
 * Runs a GoogleStandIn executable under mono as a local HTTP process for one test, each instance
 * with its own port and store folder, and waits until it answers. Config aims a GoogleConfig at
 * its endpoints, and SignIn goes through GoogleAuth with a PKCE verifier and challenge and the
 * browser script. The Drive helpers read drive.json and the blobs directly from the store to check
 * results. Dispose kills the process, and tests in this assembly run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using DALRITRO.Helpers;
using DALRITRO.Helpers.Google;
using DALRITRO.Helpers.Windows;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolroNor.Tests
{
    /// <summary>
    /// The Google stand-in (stubs/GoogleStandIn) started for a test on a free port, with its own
    /// Drive store, and signed in through the real GoogleAuth and the browser stand-in.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public const string Email = "tester@example.com";
        public const string Scopes = "openid email profile https://www.googleapis.com/auth/drive";
        /// <summary>
        /// Root is found once by walking up from the test binaries until SolroNor.slnx appears.
        /// </summary>
        public static readonly string Root = FindRoot();
        /// <summary>
        /// Store and Port are fresh for each instance, so two instances share no Drive state.
        /// </summary>
        public readonly string Store = NewFolder();
        public readonly int Port = Comms.GetRandomUnusedPort();
        private readonly Process process;

        public StandIn()
        {
            string exe = Path.Combine(Root, "stubs", "GoogleStandIn", "bin", "Debug", "net48", "GoogleStandIn.exe");
            // The arguments are port, email and store path, with the paths quoted so that spaces
            // survive.
            process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + Port + " " + Email + " \"" + Store + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Reading stdout asynchronously keeps the redirected pipe drained, so the child does
            // not block on a full buffer.
            process.BeginOutputReadLine();
            // This polls up to 100 times at 100 ms, about ten seconds, and returns without error
            // even if the process never answers.
            for (int i = 0; i < 100 && !Answers(); i++) { System.Threading.Thread.Sleep(100); }
        }

        public string Url => "http://127.0.0.1:" + Port;
        public static string BrowserPath => Path.Combine(Root, "stubs", "browser.sh");
        public string Outbox => File.Exists(Path.Combine(Store, "outbox.txt")) ? File.ReadAllText(Path.Combine(Store, "outbox.txt")) : string.Empty;

        /// <summary>
        /// driveUrl moves only the Drive base URI, while auth, token, userinfo and people stay on
        /// this process.
        /// </summary>
        public GoogleConfig Config(string scopes = Scopes, string driveUrl = null)
        {
            return new GoogleConfig
            {
                application_name = "SolroNor Tests",
                client_id = "test-client",
                client_secret = "test-secret",
                scopes = scopes,
                auth_uri = Url + "/o/oauth2/auth",
                token_uri = Url + "/token",
                userinfo_uri = Url + "/userinfo",
                drive_base_uri = (driveUrl ?? Url) + "/drive/v3/",
                people_base_uri = Url + "/"
            };
        }

        /// <summary>Signs in as the program does, saving the account to authPath.</summary>
        public GoogleActions SignIn(string authPath, string scopes = Scopes)
        {
            // PKCE pair: a random 32-byte verifier, with its SHA-256 hash in unpadded base64url as
            // the challenge.
            string verifier = WinSecurity.randomDataBase64url(32);
            string challenge = WinSecurity.base64urlencodeNoPadding(WinSecurity.sha256(verifier));
            return new GoogleAuth(Config(scopes), authPath, "state-1", verifier, challenge, BrowserPath).AuthGoogle();
        }

        /// <summary>
        /// Every file and folder in the stand-in's Drive as path and id, the path such as
        /// "SolroNor/Version: IxraRix2019/Shop/readme.txt".
        /// </summary>
        public List<KeyValuePair<string, string>> DriveFiles()
        {
            // Files are keyed by id so that the path builder can climb the parent links.
            var files = JObject.Parse(File.ReadAllText(Path.Combine(Store, "drive.json")))["files"].ToDictionary(f => (string)f["id"]);
            // The lambda is declared as null first so it can call itself: a file whose first
            // parent is "root" gives just its name, and any other file prefixes its parent's path.
            Func<JToken, string> path = null;
            path = f => (string)f["parents"].FirstOrDefault() == "root" ? (string)f["name"] : path(files[(string)f["parents"].First()]) + "/" + (string)f["name"];
            // The root entry itself is left out.
            return files.Values.Where(f => (string)f["id"] != "root").Select(f => new KeyValuePair<string, string>(path(f), (string)f["id"])).ToList();
        }

        public string DriveId(string drivePath)
        {
            // An unknown path yields null, the Value of a default pair.
            return DriveFiles().FirstOrDefault(x => x.Key == drivePath).Value;
        }

        public string DriveContent(string drivePath)
        {
            // Blobs are named by Drive id under the store's blobs folder.
            return File.ReadAllText(Path.Combine(Store, "blobs", DriveId(drivePath)));
        }

        /// <summary>New content for a Drive file, as a user's change in Drive: same id, newer time.</summary>
        public static void ChangeInDrive(GoogleDriveActions drive, string fileId, string content)
        {
            // The empty File body leaves the metadata as it is, so only the uploaded content
            // changes.
            drive.Service.Files.Update(new Google.Apis.Drive.v3.Data.File(), fileId, new MemoryStream(Encoding.UTF8.GetBytes(content)), "text/plain").Upload();
        }

        public void Dispose()
        {
            // A process that has already exited is left alone.
            if (!process.HasExited) { process.Kill(); }
        }

        public static string NewFolder()
        {
            // A GUID in "N" form keeps each folder unique under the shared solronor-tests temp
            // folder.
            string path = Path.Combine(Path.GetTempPath(), "solronor-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        private bool Answers()
        {
            try
            {
                // Any completed response means the server is listening.
                WebRequest.Create(Url + "/").GetResponse().Close();
            }
            catch (WebException ex)
            {
                // An HTTP error status still carries a response and counts as up, but a refused
                // connection has no response and does not.
                return ex.Response != null;
            }
            return true;
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "SolroNor.slnx"))) { dir = dir.Parent; }
            return dir.FullName;
        }
    }
}

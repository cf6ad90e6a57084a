/*
 * Calls the helper library directly, without the tray program: GoogleAuth sign-in and token
 * storage, GooglePeopleActions and GoogleDriveActions against the StandIn service, WinSecurity
 * file encryption and PKCE helpers, RegKeys registry reads and writes, and GoogleFileInfo change
 * checks. Google tests get an account from StandIn.SignIn into scauth.json in a new folder and
 * build their clients from it. Registry tests delete the keys they touch before seeding them, so
 * values left by earlier runs cannot change the results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DALRITRO.Helpers;
using DALRITRO.Helpers.Google;
using DALRITRO.Helpers.Windows;
using Microsoft.Win32;
using Xunit;
using DriveFile = Google.Apis.Drive.v3.Data.File;

namespace SolroNor.Tests
{
    /// <summary>
    /// The DALRITRO.Helpers libraries' own calls, through the real Google client against the
    /// stand-in and on Mono's registry.
    /// </summary>
    public class LibraryTests
    {
        [Fact]
        public void GoogleAuth_SignInSavesTheAccountWithEncodedTokens_AndTheSavedAccountSignsInAgain()
        {
            using (var google = new StandIn())
            {
                string authPath = Path.Combine(StandIn.NewFolder(), "scauth.json");
                // SignIn runs the sign-in flow and writes the account to authPath.
                var signedIn = google.SignIn(authPath);
                Assert.Equal(StandIn.Email, signedIn.Email);
                Assert.Null(signedIn.ErrorMessage);

                var saved = AppShared.ReadJsonFromFile<SCAuth>(authPath);
                // The access token's safe copy is its EncodedSecret and differs from the raw
                // token.
                Assert.Equal(CustomEncoding.EncodedSecret(saved.access_token), saved.access_token_safe);
                Assert.NotEqual(saved.access_token, saved.access_token_safe);
                // A new GoogleAuth on the same file reads the saved account back and can call
                // Drive with it; the "root" alias resolves to a folder whose id is "root".
                var loaded = new GoogleAuth(google.Config(), authPath).GetAuth();
                Assert.Equal(StandIn.Email, loaded.Email);
                Assert.Equal("root", new GoogleDriveActions(loaded).GetFolder("root").Id);
            }
            // Under a debugger the sign-in listens on a fixed port, which must be one a listener can take.
            var devListener = new TcpListener(IPAddress.Loopback, Comms.GetDevPort());
            devListener.Start();
            devListener.Stop();
        }

        [Fact]
        public void GoogleAuth_RefusedSignInsGiveNull_AndAGrantWithoutDriveGivesThePermissionsMessage()
        {
            using (var google = new StandIn())
            {
                string authPath = Path.Combine(StandIn.NewFolder(), "scauth.json");
                // With no saved account file, GetAuth gives null.
                Assert.Null(new GoogleAuth(google.Config(), authPath).GetAuth());

                // A grant of only openid, email and profile yields the Drive permissions message
                // and writes no account file.
                var noDrive = google.SignIn(authPath, "openid email profile");
                Assert.StartsWith("Google Drive permissions", noDrive.ErrorMessage);
                Assert.False(File.Exists(authPath));

                // A code verifier that does not match the challenge is refused at the token endpoint.
                string challenge = WinSecurity.base64urlencodeNoPadding(WinSecurity.sha256("another-verifier"));
                // The challenge is the SHA-256 of a different verifier, so the token exchange for
                // "the-verifier" fails and AuthGoogle returns null.
                Assert.Null(new GoogleAuth(google.Config(), authPath, "s", "the-verifier", challenge, StandIn.BrowserPath).AuthGoogle());

                // An account file holding tokens the service never issued does not sign in:
                // GetAuth returns null.
                AppShared.WriteJsonToFile(new SCAuth("1", StandIn.Email, "access-token-never-issued",
                    CustomEncoding.EncodedSecret("refresh-token-never-issued")), authPath);
                Assert.Null(new GoogleAuth(google.Config(), authPath).GetAuth());
            }
        }

        [Fact]
        public void GooglePeopleActions_GetEmailById_GivesThePrimaryAddress()
        {
            using (var google = new StandIn())
            {
                var signedIn = google.SignIn(Path.Combine(StandIn.NewFolder(), "scauth.json"));
                // The People call looks up the signed-in user's id and returns the account's
                // primary address.
                Assert.Equal(StandIn.Email, new GooglePeopleActions(signedIn).GetEmailById(signedIn.UserCredential.UserId));
            }
        }

        [Fact]
        public void GoogleDriveActions_ManagementCallsChangeAndReadTheDriveAsNamed()
        {
            using (var google = new StandIn())
            {
                var drive = new GoogleDriveActions(google.SignIn(Path.Combine(StandIn.NewFolder(), "scauth.json")));
                // Builds A (with part.txt and Sub/deep.txt) and an empty B at root, then reshapes
                // them step by step.
                string root = drive.GetFolder("root").Id;
                var a = drive.CreateFolder(root, "A");
                var b = drive.CreateFolder(root, "B");
                var sub = drive.CreateFolder(a.Id, "Sub");
                var part = drive.UploadFile(a.Id, "part.txt", "", false, Encoding.UTF8.GetBytes("part"));
                drive.UploadFile(sub.Id, "deep.txt", "", false, Encoding.UTF8.GetBytes("deep"));

                // Copies A with its subfolders into B, giving B/A/Sub/deep.txt.
                drive.CopyFolder(a.Id, b.Id, true);
                // Copies A into root keeping only the listed file ids, so the copy holds part.txt
                // and nothing from Sub.
                var partialCopy = drive.CopyFolder(a.Id, root, new List<string> { part.Id });
                Assert.Equal(new[] { "part.txt" }, drive.GetSyncFileInfo(partialCopy.Id).Files.Select(x => x.Name));
                drive.CopyFile(part.Id, b.Id, "copy.txt");
                drive.RenameFile(part.Id, "renamed.txt");
                var pdf = drive.UploadPDF(b.Id, "doc.pdf", Encoding.ASCII.GetBytes("%PDF-1.4"));
                // Moves Sub from A to B; the next call renames it to Sub2.
                drive.MoveFolder(sub.Id, b.Id, a.Id);
                drive.RenameFolder(sub.Id, "Sub2");
                // Renames B to B2 and moves it from root into A, carrying everything under it.
                drive.UpdateFolder(b.Id, "B2", a.Id, root);
                drive.RenameFolder(drive.GetFolder(a.Id), "A1");
                // The partial copy is deleted, so it is absent from the tree below.
                drive.DeleteFolder(partialCopy.Id);

                // Ordinal order puts the "A1/B2/..." entries before "A1/renamed.txt" because
                // uppercase letters sort before lowercase.
                Assert.Equal(new[] { "A1", "A1/B2", "A1/B2/A", "A1/B2/A/Sub", "A1/B2/A/Sub/deep.txt", "A1/B2/A/part.txt", "A1/B2/Sub2",
                    "A1/B2/Sub2/deep.txt", "A1/B2/copy.txt", "A1/B2/doc.pdf", "A1/renamed.txt" },
                    google.DriveFiles().Select(x => x.Key).OrderBy(x => x, StringComparer.Ordinal));
                Assert.Equal("application/pdf", pdf.MimeType);
                Assert.Equal("part", google.DriveContent("A1/B2/copy.txt"));
                Assert.NotNull(drive.GetFileTimestamp(a.Id, "renamed.txt").ModifiedTime);
                // The size is the byte count of "part", 4.
                Assert.Equal(4, drive.GetFileWithTimestamps(a.Id, "renamed.txt").Size);
                // A missing name gives a file object whose Id is null rather than a null object.
                Assert.Null(drive.GetFileTimestamp(a.Id, "missing.txt").Id);

                Assert.Equal("reader", drive.AddPermission(part.Id, "reader", "user", "friend@example.com").Role);
                // Removing a permission the file does not have returns an empty string.
                Assert.Equal("", drive.DeletePermission(part.Id, "nobody@example.com"));
                drive.DeletePermission(part.Id, "friend@example.com");
                // With the friend's permission removed, the file lists no permissions at all.
                Assert.Empty(drive.Service.Permissions.List(part.Id).Execute().Permissions);
            }
        }

        [Fact]
        public void GoogleDriveActions_FindAndCopyPastTheFirstPage_KeepTheOldFileWhenAnUpdateFails_AndThrowOnFailedTransfers()
        {
            using (var google = new StandIn())
            {
                string authPath = Path.Combine(StandIn.NewFolder(), "scauth.json");
                var drive = new GoogleDriveActions(google.SignIn(authPath));
                string root = drive.GetFolder("root").Id;
                // Big gets part-000 uploaded and 99 copies, part-001 to part-099, so 100 files.
                var big = drive.CreateFolder(root, "Big");
                var first = drive.UploadFile(big.Id, "part-000.txt", "", false, Encoding.UTF8.GetBytes("part"));
                for (int i = 1; i < 100; i++) { drive.CopyFile(first.Id, big.Id, "part-" + i.ToString("000") + ".txt"); }
                // The 101st child is on the listing's second page.
                var sub = drive.CreateFolder(big.Id, "Sub");

                // GetCreateFolder has to page past the first listing to find Sub; it reports the
                // existing folder, not a new one, with Sub's id.
                Assert.False(drive.GetCreateFolder(big.Id, "Sub").IsNew);
                Assert.Equal(sub.Id, drive.GetCreateFolder(big.Id, "Sub").FolderId);
                // Fetched with fields, part-099 carries its name and a size of 4 bytes.
                var withFields = drive.GetFile(big.Id, "part-099.txt", true);
                Assert.Equal(new object[] { "part-099.txt", 4L }, new object[] { withFields.Name, withFields.Size });
                // Copying Big copies all 101 children: 100 files and Sub.
                Assert.Equal(101, drive.GetSyncFileInfo(drive.CopyFolder(big.Id, root, true).Id).Files.Count);

                var pdf = drive.UploadPDF(root, "doc.pdf", Encoding.ASCII.GetBytes("%PDF-1.4"));
                // A second PDF of the same name is a new file with its own id.
                Assert.NotEqual(pdf.Id, drive.UploadPDF(root, "doc.pdf", Encoding.ASCII.GetBytes("%PDF-1.5")).Id);

                // The upload into a folder that is gone fails, and the file it was to replace stays.
                Assert.ThrowsAny<Exception>(() => drive.UpdateFile("gone-folder", first.Id, "part-000.txt", "", false, Encoding.UTF8.GetBytes("new")));
                // part-000.txt keeps its name after the failed update.
                Assert.Equal("part-000.txt", drive.GetFile(first.Id).Name);

                // A client whose Drive address is an unused port, built from the same saved
                // account; both upload and download throw instead of returning.
                var offline = new GoogleDriveActions(new GoogleAuth(google.Config(driveUrl: "http://127.0.0.1:" + Comms.GetRandomUnusedPort()), authPath).GetAuth());
                Assert.ThrowsAny<Exception>(() => offline.UploadFile(root, "new.txt", "", false, Encoding.UTF8.GetBytes("new")));
                Assert.ThrowsAny<Exception>(() => offline.DownloadFile(first.Id));
            }
        }

        [Fact]
        public void WinSecurity_EncryptFileThenDecryptFile_GivesBackTheBytes()
        {
            // DecryptFile logs to install-log.txt in this folder, which the caller must make first.
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppShared.APP_NAME));
            string folder = StandIn.NewFolder();
            // 1000 bytes of i*7 cut to a byte, e.g. i = 40 gives 280, stored as 24.
            byte[] bytes = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(Path.Combine(folder, "secret.json"), bytes);
            // A file with the same base name and another extension checks that each encrypts to
            // its own full name plus ".enc".
            File.WriteAllText(Path.Combine(folder, "secret.txt"), "same name, other extension");

            WinSecurity.EncryptFile(new FileInfo(Path.Combine(folder, "secret.json")));
            WinSecurity.EncryptFile(new FileInfo(Path.Combine(folder, "secret.txt")));
            Assert.NotEqual(bytes, File.ReadAllBytes(Path.Combine(folder, "secret.json.enc")).Skip(8).Take(1000));
            // DecryptFile takes off ".enc" and adds the given extension: secret.json.enc becomes
            // secret.json.out.
            WinSecurity.DecryptFile(new FileInfo(Path.Combine(folder, "secret.json.enc")), ".out");
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(folder, "secret.json.out")));
            WinSecurity.DecryptFile(new FileInfo(Path.Combine(folder, "secret.txt.enc")), ".out");
            Assert.Equal("same name, other extension", File.ReadAllText(Path.Combine(folder, "secret.txt.out")));

            // An encrypted file encrypted again is read whole, not emptied first.
            byte[] encrypted = File.ReadAllBytes(Path.Combine(folder, "secret.json.enc"));
            // secret.json.enc encrypted again becomes secret.json.enc.enc; decrypting that with
            // ".back" gives secret.json.enc.back, which must match the first encrypted bytes.
            WinSecurity.EncryptFile(new FileInfo(Path.Combine(folder, "secret.json.enc")));
            WinSecurity.DecryptFile(new FileInfo(Path.Combine(folder, "secret.json.enc.enc")), ".back");
            Assert.Equal(encrypted, File.ReadAllBytes(Path.Combine(folder, "secret.json.enc.back")));
        }

        [Fact]
        public void WinSecurity_PkceHelpersGiveUrlSafeValuesAndTheSha256Challenge()
        {
            // 32 random bytes in base64 without padding take 43 characters (256 bits in 6-bit
            // groups, rounded up), all from the URL-safe alphabet.
            Assert.Matches("^[A-Za-z0-9_-]{43}$", WinSecurity.randomDataBase64url(32));
            Assert.NotEqual(WinSecurity.randomDataBase64url(32), WinSecurity.randomDataBase64url(32));
            // 0xfb 0xff splits into 6-bit groups 62, 63 and 60 (two zero bits added); the URL-safe
            // alphabet writes these "-", "_" and "8" where plain base64 uses "+" and "/", and the
            // "=" padding is left off.
            Assert.Equal("-_8", WinSecurity.base64urlencodeNoPadding(new byte[] { 0xfb, 0xff }));
            // The example of RFC 7636, appendix B.
            Assert.Equal("E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM",
                WinSecurity.base64urlencodeNoPadding(WinSecurity.sha256("dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk")));
        }

        [Fact]
        public void RegKeys_PathsFromTheRegistry_TakeVersionKeysAndExistingFolders_DropExcludedAndNested()
        {
            string projects = StandIn.NewFolder();
            // Folders A/Inner, AB, B and C exist; "missing" does not.
            foreach (var folder in new[] { "A/Inner", "AB", "B", "C" }) { Directory.CreateDirectory(Path.Combine(projects, folder)); }
            // Clears the vendor key so only the values seeded below are read.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\IxraRix", false);
            var version = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\IxraRix\IxraRix2021\Paths");
            version.SetValue("One", Path.Combine(projects, "A"));
            version.SetValue("Nested", Path.Combine(projects, "A", "Inner"));
            version.SetValue("Sibling", Path.Combine(projects, "AB"));
            version.SetValue("Two", Path.Combine(projects, "B"));
            version.SetValue("Gone", Path.Combine(projects, "missing"));
            version.SetValue("Skip", Path.Combine(projects, "C"));
            // Tools is not a version key, so its Paths value must not come back; every result
            // below has the version IxraRix2021.
            Registry.CurrentUser.CreateSubKey(@"SOFTWARE\IxraRix\Tools\Paths").SetValue("Other", Path.Combine(projects, "C"));

            var paths = RegKeys.GetPathsFromRegistryCurrentUser(new List<string> { "Skip" });

            // Nested is inside One's folder, Gone's folder does not exist, Skip is excluded by
            // name and Other is under Tools; AB survives although its path starts with A's.
            Assert.Equal(new[] { "One", "Sibling", "Two" }, paths.Select(x => x.RegKeyName).OrderBy(x => x));
            Assert.All(paths, x => Assert.Equal("IxraRix2021", x.Version));
            Assert.All(paths, x => Assert.Equal(1, x.Level));
            Assert.Equal(Path.Combine(projects, "B"), paths.Single(x => x.RegKeyName == "Two").FullPath);
            // Removes the seeded keys so later tests start from none.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\IxraRix", false);
        }

        [Fact]
        public void RegKeys_SolroNorValues_StartupEntry_InstallAndBrowser()
        {
            // Clears the SolroNor key so reads start with no values.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\IxraRix\SolroNor", false);
            // A missing value reads as an empty string.
            Assert.Equal("", RegKeys.GetFromSolroNor("Test Value"));
            RegKeys.AddToSolroNor("Test Value", "1");
            Assert.True(RegKeys.IsInSolroNor("Test Value"));
            Assert.Equal("1", RegKeys.GetFromSolroNor("Test Value"));
            RegKeys.RemoveFromSolroNor("Test Value");
            Assert.False(RegKeys.IsInSolroNor("Test Value"));
            Assert.Equal("", RegKeys.GetFromSolroNor("Test Value"));

            // Makes sure the Run key exists before a startup entry is added under it.
            Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
            RegKeys.AddToStartup("RegKeys Test", "/opt/app/app.exe");
            // IsInStartup matches the stored path, not just the name.
            Assert.True(RegKeys.IsInStartup("RegKeys Test", "/opt/app/app.exe"));
            Assert.False(RegKeys.IsInStartup("RegKeys Test", "/opt/other/app.exe"));
            Assert.Equal("/opt/app/app.exe", RegKeys.GetFromStartup("RegKeys Test"));
            RegKeys.RemoveFromStartup("RegKeys Test");
            Assert.False(RegKeys.IsInStartup("RegKeys Test", "/opt/app/app.exe"));
            Assert.Equal("", RegKeys.GetFromStartup("RegKeys Test"));

            RegKeys.AddToSolroNor("InstallPath", @"C:\Apps\SolroNor\");
            RegKeys.AddToSolroNor("Version", "1.0.5");
            // The stored install path loses its trailing backslash.
            Assert.Equal(@"C:\Apps\SolroNor", RegKeys.GetInstallPath());
            Assert.Equal("1.0.5", RegKeys.GetInstalledVersion());

            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\Shell\Associations\URLAssociations\http\UserChoice", false);
            // With no UserChoice key the browser path is empty.
            Assert.Equal("", RegKeys.GetDefaultBrowserPath());
            Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\Shell\Associations\URLAssociations\http\UserChoice").SetValue("ProgId", "RegKeysTestURL");
            Registry.ClassesRoot.DeleteSubKeyTree("RegKeysTestURL", false);
            // A ProgId pointing at a class with no open command still gives an empty path.
            Assert.Equal("", RegKeys.GetDefaultBrowserPath());
            Registry.ClassesRoot.CreateSubKey(@"RegKeysTestURL\shell\open\command").SetValue(null, "\"/opt/browser/run\" --single-argument %1");
            // A quoted command gives the text between the quotes.
            Assert.Equal("/opt/browser/run", RegKeys.GetDefaultBrowserPath());
            Registry.ClassesRoot.CreateSubKey(@"RegKeysTestURL\shell\open\command").SetValue(null, "/opt/browser/run %1");
            // An unquoted command gives the text before the first space.
            Assert.Equal("/opt/browser/run", RegKeys.GetDefaultBrowserPath());
        }

        [Fact]
        public void GoogleFileInfoUpdate_ReportsChangesAndDeletes_AndMimeTypesMapImagesOnly()
        {
            var time = new DateTime(2026, 1, 2, 3, 4, 5);
            var known = new GoogleFileInfo(new DriveFile { Id = "1", Name = "a.png", Size = 5, ModifiedTime = time });
            // The same size with an older modified time counts as no change.
            Assert.False(known.Update(new DriveFile { Id = "1", Name = "a.png", Size = 5, ModifiedTime = time.AddHours(-1) }).HasChanges);
            // A different size alone is an update.
            Assert.True(known.Update(new DriveFile { Id = "1", Name = "a.png", Size = 6, ModifiedTime = time }).IsUpdate);
            Assert.True(known.Update(new DriveFile { Id = "1", Name = "b.png", Size = 6, ModifiedTime = time.AddHours(1) }).IsUpdate);
            // After the update with a new name and later time, known holds the new name, size and
            // time.
            Assert.Equal(new object[] { "b.png", 6L, time.AddHours(1) }, new object[] { known.Name, known.Size, known.ModifiedTime });
            // A null file and a file with no Id both read as deleted.
            Assert.True(known.Update(null).IsDelete);
            Assert.True(known.Update(new DriveFile()).IsDelete);

            // Only the lowercase .png maps to a type; "photo.PNG" and a .prt file give an empty
            // string.
            Assert.Equal("image/png", GoogleShared.GetGoogleMimeType("photo.png"));
            Assert.Equal("", GoogleShared.GetGoogleMimeType("photo.PNG"));
            Assert.Equal("", GoogleShared.GetGoogleMimeType("part.prt"));
        }
    }
}

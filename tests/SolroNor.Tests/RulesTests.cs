/*
 * Checks the sync rules on real temp folders. The local and cloud checkers sort tracked
 * CloudSyncFile pairs into new, update and delete lists, and the CloudSyncFile flags decide which
 * side wins. The cloud test first starts a StandIn process, signs in and fills its Drive. Only
 * then does it point Program.googleConfig at that process and authorize a CloudProviderWrapper
 * from the saved account. The remaining tests need no process and pin down counts, sort order,
 * delay parsing, token encoding and byte comparison with worked values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DALRITRO.Helpers;
using DALRITRO.Helpers.Google;
using DALRITRO.Helpers.Windows;
using SolroNor.Helpers;
using Xunit;

namespace SolroNor.Tests
{
    /// <summary>
    /// The rules that the sync rests on: the file checkers, CloudSyncFile's decisions, the
    /// counts, the backup paths' order, the delay, the token encoding and the file compare.
    /// </summary>
    public class RulesTests
    {
        [Fact]
        public void LocalFileChecker_FindsNewChangedAndDeletedFiles()
        {
            // Each tracked file's content is its own name and its CloudFileInfo size is
            // name.Length, so same.txt starts with equal sizes on both sides.
            string folder = StandIn.NewFolder();
            var tracked = new[] { "same.txt", "changed.txt", "deleted.txt" }.Select(name =>
            {
                File.WriteAllText(Path.Combine(folder, name), name);
                return new CloudSyncFile(new FileInfo(Path.Combine(folder, name)), new CloudFileInfo("id-" + name, name, name.Length, DateTime.Now), "parent");
            }).ToList();
            // The file inside a subfolder checks that removing the whole folder reports that file
            // as deleted.
            Directory.CreateDirectory(Path.Combine(folder, "Gone"));
            File.WriteAllText(Path.Combine(folder, "Gone", "inside.txt"), "inside");
            tracked.Add(new CloudSyncFile(new FileInfo(Path.Combine(folder, "Gone", "inside.txt")), new CloudFileInfo("id-inside", "inside.txt", 6, DateTime.Now), "gone-parent"));
            // The changes: changed.txt grows to a new length, deleted.txt goes, Gone goes with its
            // file, and new.txt appears untracked.
            File.WriteAllText(Path.Combine(folder, "changed.txt"), "changed, and longer now");
            File.Delete(Path.Combine(folder, "deleted.txt"));
            Directory.Delete(Path.Combine(folder, "Gone"), true);
            File.WriteAllText(Path.Combine(folder, "new.txt"), "new");

            var result = new LocalFileChecker(tracked).Run();

            Assert.Equal(new[] { "new.txt" }, result.New.Select(x => x.LocalFile.Name));
            // The new file carries "parent", the parent id of the tracked files in its own folder,
            // not the "gone-parent" of the removed subfolder.
            Assert.Equal("parent", result.New[0].CloudParentId);
            Assert.True(result.New[0].IsNewLocalFile);
            Assert.Equal(new[] { "changed.txt" }, result.Update.Select(x => x.LocalFile.Name));
            // Deletes come back in tracking order, so the root-level file comes before the one
            // from the removed folder.
            Assert.Equal(new[] { "deleted.txt", "inside.txt" }, result.Delete.Select(x => x.LocalFile.Name));
        }

        [Fact]
        public void CloudFileChecker_FindsNewChangedAndDeletedCloudFiles()
        {
            using (var google = new StandIn())
            {
                // SignIn saves the account at authPath, and the provider below authorizes from
                // that same file.
                string authPath = Path.Combine(StandIn.NewFolder(), "scauth.json");
                var drive = new GoogleDriveActions(google.SignIn(authPath));
                string cloudFolder = drive.CreateFolder(drive.GetFolder("root").Id, "Shop").Id;
                string localFolder = StandIn.NewFolder();
                // Each record takes the id, size and time Drive reports after upload, so the
                // starting state agrees with Drive.
                var tracked = new[] { "same.txt", "changed.txt", "deleted.txt" }.Select(name =>
                {
                    File.WriteAllText(Path.Combine(localFolder, name), name);
                    drive.UploadFile(cloudFolder, name, "", false, Encoding.UTF8.GetBytes(name));
                    var uploaded = drive.GetFileWithTimestamps(cloudFolder, name);
                    return new CloudSyncFile(new FileInfo(Path.Combine(localFolder, name)),
                        new CloudFileInfo(uploaded.Id, name, uploaded.Size, uploaded.ModifiedTime), cloudFolder);
                }).ToList();
                // The Drive-side changes: changed.txt gets new content under the same id,
                // deleted.txt is removed, and new.txt is uploaded untracked.
                StandIn.ChangeInDrive(drive, tracked[1].CloudFile.Id, "changed, and longer now");
                drive.DeleteFile(tracked[2].CloudFile.Id);
                drive.UploadFile(cloudFolder, "new.txt", "", false, Encoding.UTF8.GetBytes("new"));
                // The config is pointed at this process only after the Drive is prepared, and just
                // before the provider is built and authorized.
                Program.googleConfig = google.Config();
                var provider = new CloudProviderWrapper(CloudProviderType.Types.GoogleDrive);
                Assert.True(provider.Authorize(authPath));

                var result = new CloudFileChecker(provider, tracked, new List<SCBackupPath>()).Run();

                // A file found only in Drive maps to a path in the tracked files' local folder, so
                // the test checks its FullName.
                Assert.Equal(new[] { Path.Combine(localFolder, "new.txt") }, result.New.Select(x => x.LocalFile.FullName));
                Assert.Equal(new[] { "changed.txt" }, result.Update.Select(x => x.CloudFile.Name));
                Assert.Equal(new[] { "deleted.txt" }, result.Delete.Select(x => x.CloudFile.Name));

                // An update whose upload fails, here into a folder that is gone, keeps the Drive copy.
                Assert.ThrowsAny<Exception>(() => provider.UpdateFile("gone-folder", tracked[0].CloudFile.Id, "same.txt", Encoding.UTF8.GetBytes("new")));
                // DriveContent reads the stored blob by its Drive path, so the text must still be
                // what was written at upload.
                Assert.Equal("same.txt", google.DriveContent("Shop/same.txt"));
            }
        }

        [Fact]
        public void CloudSyncFile_DecidesWhichSideIsNewerAndWhetherToLook()
        {
            string path = Path.Combine(StandIn.NewFolder(), "part.prt");
            File.WriteAllText(path, "12345");
            var local = new FileInfo(path);
            // Every cloud time below is set relative to this write time, so the outcomes do not
            // depend on the clock.
            DateTime written = local.LastWriteTime;

            var localOnly = new CloudSyncFile(local, "parent");
            Assert.True(localOnly.IsNewLocalFile && localOnly.IsLocalNewer && localOnly.HasPossibleChanges);
            // A record with only a cloud side counts as new in the cloud.
            Assert.True(new CloudSyncFile { CloudFile = new CloudFileInfo("id", "part.prt", 5, written) }.IsNewCloudFile);

            // A cloud time one minute after the write makes the cloud side newer, and size 5
            // matches the five bytes of "12345".
            var cloudNewer = new CloudSyncFile(local, new CloudFileInfo("id", "part.prt", 5, written.AddMinutes(1)), "parent");
            Assert.True(cloudNewer.IsCloudNewer);
            Assert.False(cloudNewer.IsLocalNewer);
            Assert.True(cloudNewer.IsSameSize);
            // One minute older in the cloud and a size of 6 against 5 bytes gives local newer and
            // not the same size.
            var localNewer = new CloudSyncFile(local, new CloudFileInfo("id", "part.prt", 6, written.AddMinutes(-1)), "parent");
            Assert.True(localNewer.IsLocalNewer);
            Assert.False(localNewer.IsSameSize);
            // A null cloud size does not count as the same size, even with matching times.
            Assert.False(new CloudSyncFile(local, new CloudFileInfo("id", "part.prt", null, written), "parent").IsSameSize);

            // A LastSyncDate after the local write rules out changes, while one set 30 seconds
            // before the write lets them back in.
            localNewer.LastSyncDate = written.AddMinutes(1);
            Assert.False(localNewer.HasPossibleChanges);
            localNewer.LastSyncDate = written.AddSeconds(-30);
            Assert.True(localNewer.HasPossibleChanges);
        }

        [Fact]
        public void BackupStatus_AddsCountsAndWritesTheMessages()
        {
            // The folder counts 2 new plus 1 skipped give 3 folders, and the file counts 3+1+1+4+1
            // give 10.
            var status = new BackupStatus();
            status.AddFolderResults(new BackupCounts { New = 2, Skipped = 1 });
            status.AddFileResults(new BackupCounts { New = 3, SyncedToCloud = 1, SyncedFromCloud = 1, Skipped = 4, Error = 1 });
            // Message(current) adds the 2 new files of current to the totals, giving 12 files with
            // 5 new.
            var current = new BackupStatus();
            current.Files.New = 2;

            Assert.Equal("3 folders (2 new, 0 synced to cloud, 0 synced from cloud, 1 skipped, 0 errors) and "
                + "10 files (3 new, 1 synced to cloud, 1 synced from cloud, 4 skipped, 1 errors)", status.Message());
            Assert.Equal("So far 3 folders and 12 files (5 new, 1 synced to cloud, 1 synced from cloud, 4 skipped, 1 errors); this folder: 2 files.",
                status.Message(current));
            Assert.Equal("3 folders, 12 files", status.MessageShort(current));
            // Elapsed time prints as h:mm:ss, and the pattern holds only within ten seconds of
            // creating the status.
            Assert.Matches(@"^0:00:0\d$", status.ElapsedTimeMessage);
        }

        [Fact]
        public void SCBackupPath_SortOrderRanksFoldersByTheirAncestorsPriorities()
        {
            // Priorities run 3 at the root, 4 in the child and 2 in the grandchild, and the
            // expected 3.42 reads as 3 plus 4 tenths plus 2 hundredths.
            var root = new SCBackupPath("IxraRix2019", "Shop", "/p/Shop", 1) { Priority = 3 };
            var child = new SCBackupPath("IxraRix2019", "Shop", "/p/Shop/Parts", 2) { Parent = root, Priority = 4 };
            var grandchild = new SCBackupPath("IxraRix2019", "Shop", "/p/Shop/Parts/Old", 3) { Parent = child, Priority = 2 };
            var nextRoot = new SCBackupPath("IxraRix2019", "Molds", "/p/Molds", 1) { Priority = 4 };

            Assert.Equal(3.42, grandchild.SortOrder, 10);
            // Whatever order they start in, each folder sorts after its ancestors and before
            // nextRoot, whose priority 4 exceeds root's 3.
            Assert.Equal(new[] { root, child, grandchild, nextRoot }, new[] { nextRoot, grandchild, child, root }.OrderBy(x => x.SortOrder));
        }

        [Fact]
        public void SCPref_DelayMinutesReadsMinutesHoursAndDays()
        {
            // Minutes, hours and days convert at 1, 60 and 1440, singular or plural, while an
            // unknown unit such as weeks or an empty string gives 0.
            Assert.Equal(new[] { 15, 1, 120, 60, 1440, 0, 0 },
                new[] { "15 minutes", "1 minute", "2 hours", "1 hour", "1 day", "3 weeks", "" }.Select(x => new SCPref { delay = x }.delayMinutes));
        }

        [Fact]
        public void CustomEncoding_EncodesOnlyTheMiddleLettersAndDecodesBack()
        {
            string token = "ya29.a0AfH6SMBazZ09-_xyzABCDEFGHIJ";
            string encoded = CustomEncoding.EncodedSecret(token);

            Assert.Equal(token, CustomEncoding.DecodedSecret(encoded));
            Assert.Equal(token.Substring(0, 10), encoded.Substring(0, 10));
            Assert.Equal(token.Substring(token.Length - 7), encoded.Substring(encoded.Length - 7));
            Assert.NotEqual(token, encoded);
            // A 21-character input keeps its first ten and last seven characters, so only the four
            // between them can change, and the hyphen among them stays.
            Assert.Equal("0123456789zAB-1234567", CustomEncoding.EncodedSecret("0123456789Aab-1234567"));
            // An eleven-character token comes back whole.
            Assert.Equal("short-token", CustomEncoding.EncodedSecret("short-token"));
        }

        [Fact]
        public void FileCompareByteChunks_ComparesWholeContentFromTheStart()
        {
            string path = Path.Combine(StandIn.NewFolder(), "part.prt");
            // The content is 21 bytes, so index 20 is the last byte.
            byte[] content = Encoding.ASCII.GetBytes("twenty-one bytes long");
            File.WriteAllBytes(path, content);
            var file = new FileInfo(path);
            // Write leaves the position at the end, so a true result shows that Compare reads from
            // the start, not from the current position.
            var written = new MemoryStream();
            written.Write(content, 0, content.Length);

            Assert.True(new FileCompareByteChunks(file, written).Compare());
            byte[] lastByteDiffers = (byte[])content.Clone();
            lastByteDiffers[20] = (byte)'!';
            Assert.False(new FileCompareByteChunks(file, new MemoryStream(lastByteDiffers)).Compare());
            // A stream holding only the first 16 matching bytes still compares unequal, because
            // the lengths differ.
            Assert.False(new FileCompareByteChunks(file, new MemoryStream(content, 0, 16)).Compare());
        }
    }
}

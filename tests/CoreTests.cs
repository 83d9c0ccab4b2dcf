/*
 * Exercises the installer core's offline steps on archives and folders built on the fly:
 * extracting a wrapped ZIP within its limits, checking a file's length and then its hash, refusing
 * paths through links, finding a release ZIP beside the installer, and installing over a root that
 * is or is not already verified. Each test works in fresh Scratch folders. The last test runs the
 * built assembly under Mono in its verify-install mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TelvoVia;
using Xunit;

namespace TelvoVia.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// Every file entry's body is its own name text, so sizes are predictable; a name ending in
        /// "/" becomes a directory entry with no body.
        /// </summary>
        static string Zip(params string[] names)
        {
            var file = Path.Combine(Scratch.Folder(), "a.zip");
            using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
                foreach (var name in names)
                {
                    var entry = zip.CreateEntry(name.TrimStart('@'));
                    // A leading @ marks a link: the upper 16 bits of the external attributes carry
                    // a Unix mode, here file type symbolic link with permissions 0777.
                    if (name.StartsWith("@")) entry.ExternalAttributes = 0xA1FF << 16;
                    if (!name.EndsWith("/"))
                        using (var body = new StreamWriter(entry.Open())) body.Write(name);
                }
            return file;
        }

        [Fact]
        public void ExtractUnpacksTheWrapperAndReportsEachEntry()
        {
            var steps = new List<string>();
            // Counting the W/ directory entry there are three entries, so progress is reported
            // three times with total 3; the returned folder holds the wrapper's contents, so
            // W/data/a.txt lands at data/a.txt.
            var app = InstallerCore.Extract(Zip("W/", "W/Ixlavel LIVE.exe", "W/data/a.txt"), Path.Combine(Scratch.Folder(), "stage"), "W", 1000, 10, (n, total) => steps.Add(n + "/" + total));
            Assert.Equal("W/data/a.txt", File.ReadAllText(Path.Combine(app, "data", "a.txt")));
            Assert.True(File.Exists(Path.Combine(app, "Ixlavel LIVE.exe")));
            Assert.Equal(new[] { "1/3", "2/3", "3/3" }, steps);
        }

        [Fact]
        public void ExtractRefusesUnsafeArchives()
        {
            var exe = "W/Ixlavel LIVE.exe";
            // Each case pairs an archive and an entry limit with the message Extract must throw,
            // all under a 40-byte size limit. Bodies are names, so the app's 18 bytes plus the
            // long name's 24 make 42, which is over 40, while W/a.txt brings only 25. Two entries
            // against a limit of 1 are too many, and W/A.txt beside W/a.txt counts as a duplicate.
            var cases = new[]
            {
                Tuple.Create(Zip(exe, "X/a.txt"), 10, "ZIP trùng đường dẫn hoặc sai phiên bản."),
                Tuple.Create(Zip(exe, "W/../a.txt"), 10, "Đường dẫn ZIP không an toàn."),
                Tuple.Create(Zip(exe, "W/a.txt", "W/A.txt"), 10, "ZIP trùng đường dẫn hoặc sai phiên bản."),
                Tuple.Create(Zip(exe, "@W/link"), 10, "ZIP chứa liên kết không được phép."),
                Tuple.Create(Zip(exe, "W/nul.txt"), 10, "Tên tệp ZIP không dùng được trên Windows."),
                Tuple.Create(Zip(exe, "W/a.txt"), 1, "ZIP có quá nhiều tệp."),
                Tuple.Create(Zip(exe, "W/a-long-enough-name.txt"), 10, "ZIP vượt dung lượng giải nén cho phép."),
                Tuple.Create(Zip("W/a.txt"), 10, "Bộ chạy thiếu ứng dụng chính."),
            };
            foreach (var c in cases)
            {
                var error = Assert.Throws<InvalidDataException>(() => InstallerCore.Extract(c.Item1, Path.Combine(Scratch.Folder(), "stage"), "W", 40, c.Item2, null));
                Assert.Equal(c.Item3, error.Message);
            }
            var used = Path.Combine(Scratch.Folder(), "stage");
            // Once an extraction has filled the staging folder, a second extraction into it must
            // throw the not-empty message.
            InstallerCore.Extract(Zip(exe), used, "W", 40, 10, null);
            Assert.Equal("Thư mục cài tạm chưa trống. Chưa thay đổi bản đã có.", Assert.Throws<InvalidDataException>(() => InstallerCore.Extract(Zip(exe), used, "W", 40, 10, null)).Message);
        }

        [Fact]
        public void VerifyChecksLengthThenHash()
        {
            var file = Path.Combine(Scratch.Folder(), "a.zip");
            // "release" is seven ASCII bytes, so 7 is the exact length; with 8 the length message
            // comes even though the hash is right.
            File.WriteAllText(file, "release");
            string hash;
            using (var sha = SHA256.Create())
                hash = string.Concat(sha.ComputeHash(Encoding.ASCII.GetBytes("release")).Select(b => b.ToString("x2")));
            InstallerCore.Verify(file, hash, 7);
            Assert.Equal("Bộ chạy tải chưa đủ. Bấm thử lại.", Assert.Throws<InvalidDataException>(() => InstallerCore.Verify(file, hash, 8)).Message);
            // The length is right here, so an altered lowercase hex digest must produce the hash
            // message.
            Assert.Equal("Mã kiểm tra bộ chạy không khớp. Không cài tệp này.", Assert.Throws<InvalidDataException>(() => InstallerCore.Verify(file, hash.Replace('a', 'b'), 7)).Message);
        }

        [Fact]
        public void SafeDirectoryRefusesAPathThroughALink()
        {
            var folder = Scratch.Folder();
            Directory.CreateDirectory(Path.Combine(folder, "real"));
            // Needs the ln tool to make link point at real, so this test only runs on a Unix-like
            // host.
            System.Diagnostics.Process.Start("ln", "-s real \"" + Path.Combine(folder, "link") + "\"").WaitForExit();
            // Neither path exists below its first folder; only the link in the second path makes
            // SafeDirectory throw.
            InstallerCore.SafeDirectory(Path.Combine(folder, "real", "not", "yet"));
            Assert.Throws<InvalidDataException>(() => InstallerCore.SafeDirectory(Path.Combine(folder, "link", "not", "yet")));
        }

        [Fact]
        public void FindLocalArchiveLooksBesideTheInstaller()
        {
            var folder = Scratch.Folder();
            Assert.Null(InstallerCore.FindLocalArchive(folder));
            var zip = Path.Combine(folder, "Ixlavel-LIVE-1.1.0-rc.20-Windows-x64.zip");
            File.WriteAllText(zip, "");
            Assert.Equal(zip, InstallerCore.FindLocalArchive(folder));
        }

        [Fact]
        public async Task InstallReturnsAVerifiedVersionWithoutDownloading()
        {
            string version;
            var root = Scratch.VerifiedRoot(out version);
            var said = new List<string>();
            // The root already holds versions/<version> with its marker and app, so Install
            // returns that folder after a single status message and with no archive.
            Assert.Equal(version, await InstallerCore.Install(root, null, (text, percent) => said.Add(text), CancellationToken.None));
            Assert.Equal(new[] { "Bản đã cài sẵn. Không tải lại." }, said);
        }

        [Fact]
        public async Task InstallRefusesWhatItCannotTrust()
        {
            var root = Scratch.Folder();
            // A version folder that lacks the marker must be refused, and the file inside it must
            // be left in place.
            var kept = Path.Combine(root, "versions", Release.Version, "kept.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(kept));
            File.WriteAllText(kept, "");
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => InstallerCore.Install(root, null, null, CancellationToken.None));
            Assert.StartsWith("Thư mục phiên bản đã tồn tại nhưng chưa xác minh.", error.Message);
            Assert.True(File.Exists(kept));

            root = Scratch.Folder();
            var archive = Path.Combine(Scratch.Folder(), "Ixlavel-LIVE-1.1.0-rc.20-Windows-x64.zip");
            // The archive has the release's name but the wrong length, so Install fails on the
            // length message, keeps the caller's file and leaves no .install-* folder in the root.
            File.WriteAllText(archive, "not the release");
            error = await Assert.ThrowsAsync<InvalidDataException>(() => InstallerCore.Install(root, archive, null, CancellationToken.None));
            Assert.Equal("Bộ chạy tải chưa đủ. Bấm thử lại.", error.Message);
            Assert.True(File.Exists(archive));
            Assert.Empty(Directory.GetDirectories(root, ".install-*"));

            // Any other open handle on the lock file, even one that shares read and write, must
            // make Install fail with an IOException.
            using (new FileStream(Path.Combine(root, ".ixlavel-install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                await Assert.ThrowsAnyAsync<IOException>(() => InstallerCore.Install(root, archive, null, CancellationToken.None));
        }

        [Fact]
        public void TestModeWritesTheInstalledFolder()
        {
            string version;
            var root = Scratch.VerifiedRoot(out version);
            // none.zip does not exist, yet the child must exit with 0, because the root is already
            // verified.
            var child = Scratch.Mono(typeof(InstallerCore).Assembly.Location, "--verify-install \"" + Path.Combine(root, "none.zip") + "\" \"" + root + "\"", Scratch.Folder());
            Assert.True(child.WaitForExit(60000));
            Assert.Equal(0, child.ExitCode);
            Assert.Equal(version, File.ReadAllText(Path.Combine(root, "install-test-result.txt")));
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TelvoVia;
using Xunit;

namespace TelvoVia.Tests
{
    /// <summary>Puts a file of the release's length where the download stand-in serves it.</summary>
    public class Served : IDisposable
    {
        public readonly string File = "/tmp/ixlavel-downloads/api/app/windows/1.1.0-rc.20.zip";
        public readonly string Hash;

        public Served()
        {
            // Release length with random content, seeded so that every run serves the same bytes;
            // the length passes Verify's first check, so only the hash can refuse it.
            var bytes = new byte[Release.Bytes];
            new Random(20).NextBytes(bytes);
            System.IO.File.WriteAllBytes(File, bytes);
            Hash = HashOf(File);
        }

        public void Dispose() { System.IO.File.Delete(File); }

        /// <summary>
        /// Base64 of SHA-256, used here only to compare two files.
        /// </summary>
        public static string HashOf(string file)
        {
            using (var sha = SHA256.Create())
            using (var stream = System.IO.File.OpenRead(file))
                return Convert.ToBase64String(sha.ComputeHash(stream));
        }
    }

    /// <summary>Needs the stand-ins that stubs/ready.sh readies.</summary>
    public class StandInTests : IClassFixture<Served>, IDisposable
    {
        readonly Served served;
        // Downloads go here and are deleted after each test, as each is as large as the release.
        readonly string downloads = Scratch.Folder();

        public StandInTests(Served served) { this.served = served; }

        public void Dispose() { Directory.Delete(downloads, true); }

        [Fact]
        public async Task DownloadFetchesTheServedFile()
        {
            var file = Path.Combine(downloads, "a.download");
            long last = 0;
            // Every progress call must report the release length as total, and the last call must
            // reach it.
            await InstallerCore.Download(file, (done, total) => { Assert.Equal(Release.Bytes, total); last = done; }, CancellationToken.None);
            Assert.Equal(Release.Bytes, last);
            Assert.Equal(served.Hash, Served.HashOf(file));
        }

        [Fact]
        public async Task DownloadResumesOrStartsOver()
        {
            var file = Path.Combine(downloads, "a.download");
            using (var source = File.OpenRead(served.File))
            using (var partial = File.Create(file))
            {
                // Writes the first 100,000,000 served bytes as a partial download; a first
                // progress value above that shows Download continued from the existing length.
                var head = new byte[100000000];
                source.Read(head, 0, head.Length);
                partial.Write(head, 0, head.Length);
            }
            long first = 0;
            await InstallerCore.Download(file, (done, total) => { if (first == 0) first = done; }, CancellationToken.None);
            Assert.True(first > 100000000);
            Assert.Equal(served.Hash, Served.HashOf(file));

            // One extra byte makes the file longer than the release, and Download must still end
            // with exactly the served content.
            File.AppendAllText(file, "x");
            await InstallerCore.Download(file, null, CancellationToken.None);
            Assert.Equal(served.Hash, Served.HashOf(file));
        }

        [Fact]
        public async Task DownloadStopsOnAMissingFileOrACancel()
        {
            var file = Path.Combine(downloads, "a.download");
            File.Move(served.File, served.File + ".aside");
            try { Assert.Equal("Máy chủ tải chưa sẵn sàng (404). Bấm thử lại.", (await Assert.ThrowsAsync<HttpRequestException>(() => InstallerCore.Download(file, null, CancellationToken.None))).Message); }
            finally { File.Move(served.File + ".aside", served.File); }

            var cancel = new CancellationTokenSource();
            // A cancel after about a megabyte must throw and leave a partial file that is neither
            // empty nor complete.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => InstallerCore.Download(file, (done, total) => { if (done > 1000000) cancel.Cancel(); }, cancel.Token));
            Assert.InRange(new FileInfo(file).Length, 1, Release.Bytes - 1);
        }

        [Fact]
        public async Task InstallDeletesADownloadThatVerifyRefuses()
        {
            var root = Scratch.Folder();
            // With no archive given, Install downloads the served file, which matches the release
            // length but not its hash, so it must throw the hash message and delete the .download
            // file in the root.
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => InstallerCore.Install(root, null, null, CancellationToken.None));
            Assert.Equal("Mã kiểm tra bộ chạy không khớp. Không cài tệp này.", error.Message);
            Assert.False(File.Exists(Path.Combine(root, "ixlavel-1.1.0-rc.20.download")));
        }

        [Fact]
        public void TryCreateShortcutSavesTheLink()
        {
            var folder = Scratch.Folder();
            var link = Path.Combine(folder, "Ixlavel LIVE.lnk");
            Assert.True(InstallerCore.TryCreateShortcut(link, Path.Combine(folder, "Ixlavel-Start.exe"), folder, Path.Combine(folder, "app.exe")));
            Assert.Equal(new[] { Path.Combine(folder, "Ixlavel-Start.exe"), folder, Path.Combine(folder, "app.exe") }, File.ReadAllLines(link));
            Assert.False(InstallerCore.TryCreateShortcut("Ixlavel LIVE.lnk", link, folder, link));
        }

        [Fact]
        public void LaunchStartsTheAppInItsFolder()
        {
            string version;
            Scratch.VerifiedRoot(out version);
            var data = Scratch.Folder();
            // Launch derives the app's profile from XDG_DATA_HOME, and the recorded working
            // directory must be the version folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            InstallerCore.Launch(version);
            Assert.Equal(version, Scratch.WaitForStart(data));
        }

        [Fact]
        public void LaterStartLaunchesTheInstalledVersion()
        {
            string version;
            var root = Scratch.VerifiedRoot(out version);
            // ixlavel-root.txt names the installed version; the copied installer, started with no
            // arguments, must launch that version and exit with 0.
            File.WriteAllText(Path.Combine(root, "ixlavel-root.txt"), Release.Version);
            File.Copy(typeof(InstallerCore).Assembly.Location, Path.Combine(root, "Ixlavel-Start.exe"));
            var data = Scratch.Folder();
            var child = Scratch.Mono(Path.Combine(root, "Ixlavel-Start.exe"), "", data);
            Assert.True(child.WaitForExit(60000));
            Assert.Equal(0, child.ExitCode);
            Assert.Equal(version, Scratch.WaitForStart(data));
        }

        [Fact]
        public void SetupWindowFinishesOverAnInstalledVersion()
        {
            var data = Scratch.Folder();
            var desktop = Scratch.Folder();
            string version;
            var root = Scratch.VerifiedRoot(out version, Path.Combine(data, "Programs", "Ixlavel-LIVE"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desktop);
            var form = new SetupForm();
            // The synchronization context lets the click's awaits resume on this thread, which the
            // DoEvents loops keep pumping.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            form.Show();
            form.Controls.OfType<Button>().Single(b => b.Text == "Cài và mở app").PerformClick();
            Assert.Equal(version, Scratch.WaitForStart(data, Application.DoEvents));
            // The window must close itself within ten seconds after the app starts.
            for (var start = DateTime.UtcNow; !form.IsDisposed && DateTime.UtcNow - start < TimeSpan.FromSeconds(10);) Application.DoEvents();
            Assert.True(form.IsDisposed);
            Assert.True(File.Exists(Path.Combine(root, "Ixlavel-Start.exe")));
            Assert.Equal(Release.Version, File.ReadAllText(Path.Combine(root, "ixlavel-root.txt")));
            Assert.Equal(Path.Combine(root, "Ixlavel-Start.exe"), File.ReadAllLines(Path.Combine(desktop, "Ixlavel LIVE.lnk"))[0]);
        }
    }
}

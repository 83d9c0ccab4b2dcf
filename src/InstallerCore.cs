/*
 * Installs a release archive into a versioned folder and starts the installed app. Install takes a
 * per-root lock, then InstallLocked either reuses an already verified version or gets an archive,
 * checks its size and SHA-256 with Verify, and unpacks it with Extract into a uniquely named
 * staging folder. The staged app folder is then moved into versions. SafeDirectory and LongPath
 * are used throughout so that no step runs through a reparse-point directory, and so that long
 * Windows paths still work. Release supplies the expected URL, hash, sizes and folder names that
 * every step checks against.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TelvoVia
{
    public static class InstallerCore
    {
        /// <summary>
        /// Returns the full path of the fixed-name archive if it sits in the directory, otherwise
        /// null. InstallLocked treats null as the signal to download instead.
        /// </summary>
        public static string FindLocalArchive(string directory)
        {
            var local = Path.Combine(directory, "Ixlavel-LIVE-1.1.0-rc.20-Windows-x64.zip");
            return File.Exists(local) ? local : null;
        }

        /// <summary>
        /// Adds the Windows extended-length prefix so later IO is not bound by MAX_PATH. C:\Games
        /// becomes \\?\C:\Games, a UNC path \\srv\share\x becomes \\?\UNC\srv\share\x, and an
        /// already prefixed path is returned unchanged.
        /// </summary>
        static string LongPath(string raw)
        {
            var path = Path.GetFullPath(raw);
            return path.StartsWith(@"\\?\", StringComparison.Ordinal)
                ? path
                : path.StartsWith(@"\\", StringComparison.Ordinal)
                    ? @"\\?\UNC\" + path.Substring(2)
                    : @"\\?\" + path;
        }

        /// <summary>
        /// Walks from the path up through every parent and throws if any existing one is a symlink
        /// or junction. Components that do not exist yet are skipped, so this can run before the
        /// folders are created.
        /// </summary>
        public static void SafeDirectory(string raw)
        {
            var current = new DirectoryInfo(Path.GetFullPath(raw));
            while (current != null)
            {
                if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Không cài qua thư mục liên kết. Chọn thư mục trực tiếp trên ổ đĩa.");
                current = current.Parent;
            }
        }

        public static void Verify(string archive, string expected, long size)
        {
            // The size check runs first, so a truncated download is rejected without hashing it.
            var info = new FileInfo(archive);
            if (info.Length != size)
                throw new InvalidDataException("Bộ chạy tải chưa đủ. Bấm thử lại.");
            using (var file = File.OpenRead(archive))
            using (var sha = SHA256.Create())
            {
                // Produces lowercase hex with no dashes and compares it exactly. The expected
                // value must therefore be 64 lowercase hex characters.
                var actual = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
                if (actual != expected)
                    throw new InvalidDataException("Mã kiểm tra bộ chạy không khớp. Không cài tệp này.");
            }
        }

        /// <summary>
        /// Rejects ZIP entry names that could escape the target or misbehave on Windows. A leading
        /// slash, backslashes and colons are refused, which rules out rooted paths, drive letters
        /// and alternate data streams.
        /// </summary>
        static void ValidateName(string raw)
        {
            if (string.IsNullOrEmpty(raw) || raw.StartsWith("/") || raw.Contains("\\") || raw.Contains(":"))
                throw new InvalidDataException("Đường dẫn ZIP không hợp lệ.");
            // The trailing slash of a directory entry is trimmed first. After that, an empty
            // segment means a double slash. A trailing space or dot is refused because Windows
            // drops it, so "a." would land on "a".
            foreach (var part in raw.TrimEnd('/').Split('/'))
            {
                if (part == "." || part == ".." || part.Length == 0 || part.TrimEnd(' ', '.') != part || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    throw new InvalidDataException("Đường dẫn ZIP không an toàn.");
                // Device names are checked on the text before the first dot: "nul.txt" gives NUL
                // and is refused. The regex blocks COM1–COM9 and LPT1–LPT9 but lets COM0 through.
                var device = part.Split('.')[0].ToUpperInvariant();
                if (device == "CON" || device == "PRN" || device == "AUX" || device == "NUL" || Regex.IsMatch(device, "^(COM|LPT)[1-9]$"))
                    throw new InvalidDataException("Tên tệp ZIP không dùng được trên Windows.");
            }
        }

        /// <summary>
        /// Runs in two passes. The first validates every entry and the total declared size before
        /// anything is written, so a bad archive leaves the disk untouched. The second pass writes
        /// the files. The destination must be empty or absent.
        /// </summary>
        public static string Extract(string archive, string destination, string wrapper, long maxBytes, int maxEntries, Action<int, int> progress)
        {
            destination = LongPath(destination);
            SafeDirectory(destination);
            if (Directory.Exists(destination) && Directory.GetFileSystemEntries(destination).Length != 0)
                throw new InvalidDataException("Thư mục cài tạm chưa trống. Chưa thay đổi bản đã có.");
            var root = Path.GetFullPath(destination);
            // The trailing separator makes the containment test exact, so that C:\x\stage2 does
            // not count as inside C:\x\stage.
            var rootPrefix = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Duplicates are compared case-insensitively, with directory slashes dropped, because
            // "dir/" and "dir", or "A" and "a", would map to the same Windows path.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            using (var file = File.OpenRead(archive))
            using (var zip = new ZipArchive(file, ZipArchiveMode.Read))
            {
                if (zip.Entries.Count > maxEntries)
                    throw new InvalidDataException("ZIP có quá nhiều tệp.");
                foreach (var entry in zip.Entries)
                {
                    ValidateName(entry.FullName);
                    if (!entry.FullName.StartsWith(wrapper + "/", StringComparison.Ordinal) || !names.Add(entry.FullName.TrimEnd('/')))
                        throw new InvalidDataException("ZIP trùng đường dẫn hoặc sai phiên bản.");
                    // The high 16 bits carry a Unix mode, where 0xA000 is a symbolic link. 0x400
                    // is the DOS reparse-point attribute.
                    var mode = (entry.ExternalAttributes >> 16) & 0xF000;
                    if (mode == 0xA000 || (entry.ExternalAttributes & 0x400) != 0)
                        throw new InvalidDataException("ZIP chứa liên kết không được phép.");
                    // Sums the declared uncompressed sizes. checked turns a long overflow into an
                    // exception instead of a wrapped small total.
                    total = checked(total + entry.Length);
                    if (total > maxBytes)
                        throw new InvalidDataException("ZIP vượt dung lượng giải nén cho phép.");
                    var output = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    if (!output.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("ZIP vượt thư mục cài.");
                }
                Directory.CreateDirectory(root);
                int done = 0;
                foreach (var entry in zip.Entries)
                {
                    var output = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    // Rechecked per entry, because a link could appear in the tree after the first
                    // pass.
                    SafeDirectory(Path.GetDirectoryName(output));
                    if (entry.FullName.EndsWith("/"))
                    {
                        Directory.CreateDirectory(output);
                    }
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(output));
                        using (var body = entry.Open())
                        using (var disk = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            body.CopyTo(disk);
                            // Guards against an entry whose real data is shorter than its header
                            // claims.
                            if (disk.Length != entry.Length)
                                throw new InvalidDataException("Tệp giải nén thiếu dữ liệu.");
                        }
                    }
                    if (progress != null) progress(++done, zip.Entries.Count);
                }
            }
            var app = Path.Combine(root, wrapper);
            if (!File.Exists(Path.Combine(app, "Ixlavel LIVE.exe")))
                throw new InvalidDataException("Bộ chạy thiếu ứng dụng chính.");
            return app;
        }

        /// <summary>
        /// Resumes from a partial file on disk. A file larger than expected is discarded, and a
        /// file of exactly the expected size returns without any request. Content is only checked
        /// later by Verify.
        /// </summary>
        public static async Task Download(string file, Action<long, long> progress, CancellationToken cancel)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            long resume = File.Exists(file) ? new FileInfo(file).Length : 0;
            if (resume > Release.Bytes) { File.Delete(file); resume = 0; }
            if (resume == Release.Bytes) return;
            // With redirects disabled, a 3xx response falls through to the status error below.
            using (var handler = new HttpClientHandler { AllowAutoRedirect = false })
            using (var http = new HttpClient(handler))
            {
                http.Timeout = TimeSpan.FromMinutes(25);
                using (var request = new HttpRequestMessage(HttpMethod.Get, Release.Url))
                {
                    // Example: with 41943040 bytes already on disk, this sends Range:
                    // bytes=41943040-.
                    if (resume > 0) request.Headers.Range = new RangeHeaderValue(resume, null);
                    using (var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel))
                    {
                        // A 200 means the server ignored the range and is sending the whole file.
                        // Resetting resume makes the stream below truncate and start over.
                        if (response.StatusCode == HttpStatusCode.OK) resume = 0;
                        else if (response.StatusCode != HttpStatusCode.PartialContent)
                            throw new HttpRequestException("Máy chủ tải chưa sẵn sàng (" + (int)response.StatusCode + "). Bấm thử lại.");
                        if (response.StatusCode == HttpStatusCode.PartialContent &&
                            (response.Content.Headers.ContentRange == null || response.Content.Headers.ContentRange.From != resume || response.Content.Headers.ContentRange.Length != Release.Bytes))
                            throw new InvalidDataException("Máy chủ trả phạm vi tải không đúng.");
                        long? contentLength = response.Content.Headers.ContentLength;
                        if (contentLength.HasValue && contentLength.Value != Release.Bytes - resume)
                            throw new InvalidDataException("Dung lượng bộ chạy trên web không khớp.");
                        using (var body = await response.Content.ReadAsStreamAsync())
                        using (var output = new FileStream(file, resume > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 131072, true))
                        using (cancel.Register(body.Close))
                        {
                            var buffer = new byte[131072];
                            long done = resume;
                            int n;
                            while ((n = await body.ReadAsync(buffer, 0, buffer.Length, cancel)) > 0)
                            {
                                done += n;
                                // Checked before writing, so excess bytes never reach the file.
                                if (done > Release.Bytes) throw new InvalidDataException("Máy chủ trả dư dữ liệu.");
                                await output.WriteAsync(buffer, 0, n, cancel);
                                if (progress != null) progress(done, Release.Bytes);
                            }
                            // The partial file is kept, so the next call resumes from its length.
                            if (done != Release.Bytes) throw new IOException("Tải bị ngắt. Bấm thử lại để tiếp tục phần còn thiếu.");
                        }
                    }
                }
            }
        }

        public static async Task<string> Install(string root, string localArchive, Action<string, int> progress, CancellationToken cancel)
        {
            root = Path.GetFullPath(root);
            SafeDirectory(root);
            Directory.CreateDirectory(root);
            // FileShare.None makes a second concurrent install into the same root fail here, while
            // the first holds the lock for the whole install.
            using (var installLock = new FileStream(Path.Combine(root, ".ixlavel-install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                return await InstallLocked(root, localArchive, progress, cancel);
            }
        }

        static async Task<string> InstallLocked(string root, string localArchive, Action<string, int> progress, CancellationToken cancel)
        {
            root = Path.GetFullPath(root);
            SafeDirectory(root);
            Directory.CreateDirectory(root);
            var versions = Path.Combine(root, "versions");
            var target = Path.Combine(versions, Release.Version);
            var marker = Path.Combine(target, "ixlavel-installed.sha256");
            Directory.CreateDirectory(versions);
            // A version counts as installed only if its marker holds the expected hash and the
            // executable exists. In that case nothing is downloaded.
            if (File.Exists(marker) && File.ReadAllText(marker).Trim() == Release.Sha && File.Exists(Path.Combine(target, "Ixlavel LIVE.exe")))
            {
                if (progress != null) progress("Bản đã cài sẵn. Không tải lại.", 100);
                return target;
            }
            // An unverified folder is left in place and never overwritten.
            if (Directory.Exists(target))
                throw new InvalidDataException("Thư mục phiên bản đã tồn tại nhưng chưa xác minh. Giữ nguyên để hỗ trợ, chọn thư mục cài khác.");
            // Adds the unpacked size, the archive size when it must be downloaded, and 64 MiB of
            // headroom. Example: with 500 MiB unpacked and a 200 MiB download, 764 MiB must be
            // free.
            var needed = Release.Unpacked + (localArchive == null ? Release.Bytes : 0) + 67108864L;
            var drive = new DriveInfo(Path.GetPathRoot(root));
            if (drive.AvailableFreeSpace < needed)
                throw new IOException("Ổ cài chưa đủ chỗ. Cần khoảng " + Math.Ceiling(needed / 1048576.0) + " MiB trống.");
            var archive = localArchive ?? Path.Combine(root, "ixlavel-1.1.0-rc.20.download");
            // The staging folder sits under the root, so the final Directory.Move stays on one
            // volume.
            var stage = LongPath(Path.Combine(root, ".install-" + Guid.NewGuid().ToString("N")));
            try
            {
                // Download progress fills 0–70 percent, as done*70/total.
                if (localArchive == null)
                    await Download(archive, (done, total) => { if (progress != null) progress("Đang tải bộ chạy · " + (done / 1048576.0).ToString("F1") + " / " + (total / 1048576.0).ToString("F1") + " MiB", (int)(done * 70 / total)); }, cancel);
                cancel.ThrowIfCancellationRequested();
                if (progress != null) progress("Đang kiểm tra SHA-256…", 72);
                try { await Task.Run(() => Verify(archive, Release.Sha, Release.Bytes)); }
                catch (InvalidDataException) { if (localArchive == null) File.Delete(archive); throw; }
                cancel.ThrowIfCancellationRequested();
                var staged = await Task.Run(() => Extract(archive, stage, Release.Folder, Release.Unpacked, 6000, (n, total) =>
                {
                    // Extraction fills 75–98 percent. For example, 3000 of 6000 files gives 75 +
                    // 11 = 86.
                    if (progress != null) progress("Đang cài bộ chạy · " + n + " / " + total + " tệp", 75 + (n * 23 / total));
                }));
                cancel.ThrowIfCancellationRequested();
                // The marker is written before the move, so the target only gains it once
                // extraction is complete.
                File.WriteAllText(Path.Combine(staged, "ixlavel-installed.sha256"), Release.Sha);
                SafeDirectory(root);
                Directory.Move(staged, LongPath(target));
                // Only the now-empty staging shell remains, since the app folder inside it was
                // moved out.
                try { Directory.Delete(stage); } catch (IOException) { }
                if (localArchive == null) { try { File.Delete(archive); } catch (IOException) { } }
                if (progress != null) progress("Đã cài app. Game chỉ tải khi bạn chọn cài.", 100);
                return target;
            }
            catch
            {
                // Any failure, including cancellation, removes the staging folder. The downloaded
                // archive stays so that a later run can resume.
                if (Directory.Exists(stage)) Directory.Delete(stage, true);
                throw;
            }
        }

        /// <summary>
        /// Writes a shell link through the COM shell-link object and reports failure as false
        /// instead of throwing. A relative destination is refused up front. The finally block
        /// releases the COM object on every path.
        /// </summary>
        public static bool TryCreateShortcut(string destination, string launcher, string workingDirectory, string icon)
        {
            if (!Path.IsPathRooted(destination)) return false;
            object shell = null;
            try
            {
                shell = new ShellLinkObject();
                var link = (IShellLinkW)shell;
                link.SetPath(Path.GetFullPath(launcher));
                link.SetWorkingDirectory(Path.GetFullPath(workingDirectory));
                link.SetIconLocation(Path.GetFullPath(icon), 0);
                ((IPersistFile)shell).Save(Path.GetFullPath(destination), true);
                return true;
            }
            catch (COMException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (IOException) { return false; }
            catch (ArgumentException) { return false; }
            finally { if (shell != null) Marshal.FinalReleaseComObject(shell); }
        }

        /// <summary>
        /// Starts the app without waiting for it, and passes a per-user data folder through an
        /// environment variable. UseShellExecute must be false for EnvironmentVariables to apply.
        /// </summary>
        public static void Launch(string app)
        {
            var profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixlavel-LIVE", "Data");
            Directory.CreateDirectory(profile);
            var info = new ProcessStartInfo(Path.Combine(app, "Ixlavel LIVE.exe")) { WorkingDirectory = app, UseShellExecute = false };
            info.EnvironmentVariables["IXLAVEL_PROFILE"] = profile;
            Process.Start(info);
        }
    }
}

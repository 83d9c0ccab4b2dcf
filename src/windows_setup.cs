/*
 * A Windows setup program for Ixlavel LIVE that either launches an already installed copy or shows
 * a setup window. Main checks marker files next to the running executable and launches the current
 * version directly when they match; otherwise it runs SetupForm. On Install, SetupForm passes the
 * chosen folder and any local ZIP to InstallerCore.Install, then copies itself in as
 * Ixlavel-Start.exe, writes ixlavel-root.txt, optionally creates a desktop shortcut, and launches
 * the app. The busy flag and one CancellationTokenSource per run tie the Cancel button and window
 * closing to the running install.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TelvoVia
{
    /// <summary>
    /// Constants for one release. Version names the versions subfolder checked in Main, Sha is
    /// compared with the installed marker, and Bytes feeds the download size shown in the window.
    /// </summary>
    public static class Release
    {
        public const string Version = "1.1.0-rc.20";
        public const string Folder = "Ixlavel-LIVE-1.1.0-rc.20";
        public const string Url = "https://downloads.example/api/app/windows/1.1.0-rc.20.zip";
        public const string Sha = "127789a505b51e23b6095a1d7204ec9b8bbb84fa2fc84e24d6c234156433f425";
        public const long Bytes = 206480747L;
        public const long Unpacked = 496364109L;
    }

    /// <summary>
    /// The setup window. Run does the install; UpdateProgress is the only path by which status text
    /// and the bar change.
    /// </summary>
    public class SetupForm : Form
    {
        private readonly TextBox folder = new TextBox();
        private readonly Label status = new Label();
        private readonly ProgressBar bar = new ProgressBar();
        private readonly Button install = new Button();
        private readonly Button browse = new Button();
        private readonly Button cancel = new Button();
        private readonly CheckBox desktop = new CheckBox();
        /// <summary>
        /// Created at the start of each Run and disposed and nulled in its finally, so it is only
        /// non-null while busy is true.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// True while Run is in progress. The Cancel button and FormClosing read it to decide
        /// between cancelling the install and closing.
        /// </summary>
        private bool busy;

        public SetupForm()
        {
            Text = "Ixlavel LIVE · Cài đặt";
            ClientSize = new Size(620, 355);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Font = new Font("Segoe UI", 10F);
            BackColor = Color.FromArgb(13, 9, 14);
            ForeColor = Color.FromArgb(247, 241, 244);
            // Only decides which text to show; Run looks the archive up again when Install is
            // clicked.
            bool localArchive = InstallerCore.FindLocalArchive(AppDomain.CurrentDomain.BaseDirectory) != null;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            var title = new Label { Text = "Ixlavel LIVE", Font = new Font("Segoe UI", 21F, FontStyle.Bold), Location = new Point(24, 20), AutoSize = true };
            Controls.Add(title);
            Controls.Add(new Label { Text = "Cài app trước · Đồng bộ Google · Tự chọn game cần tải", Location = new Point(25, 70), AutoSize = true });
            // The size is Bytes in MiB, rounded: 206480747 / 1048576 ≈ 196.9, shown as 197.
            Controls.Add(new Label { Text = "Bản " + Release.Version + (localArchive ? " · Dùng ZIP bộ chạy cạnh trình cài." : " · Tải bộ chạy khoảng " + Math.Round(Release.Bytes / 1024.0 / 1024.0) + " MiB khi cài."), Location = new Point(25, 100), AutoSize = true });
            folder.SetBounds(25, 142, 470, 30);
            // Defaults to LocalApplicationData\Programs\Ixlavel-LIVE. The box is read-only, so
            // only the browse dialog changes it.
            folder.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Ixlavel-LIVE");
            folder.ReadOnly = true;
            Controls.Add(folder);
            browse.Text = "Chọn ổ…";
            browse.SetBounds(503, 140, 92, 32);
            browse.Click += (s, e) =>
            {
                // An Ixlavel-LIVE subfolder is always appended to the picked folder, so choosing
                // D:\ gives D:\Ixlavel-LIVE.
                using (var dialog = new FolderBrowserDialog { Description = "Chọn nơi đặt thư mục Ixlavel-LIVE" })
                    if (dialog.ShowDialog() == DialogResult.OK) folder.Text = Path.Combine(dialog.SelectedPath, "Ixlavel-LIVE");
            };
            Controls.Add(browse);
            desktop.Text = "Tạo biểu tượng ngoài màn hình";
            desktop.Checked = true;
            desktop.SetBounds(25, 185, 350, 28);
            Controls.Add(desktop);
            status.Text = localArchive
                ? "Đã tìm thấy ZIP. Có thể cài Ixlavel ngoại tuyến."
                : "Cần Internet để tải bộ chạy Ixlavel. Game và OBS tải riêng.";
            status.SetBounds(25, 224, 570, 42);
            Controls.Add(status);
            bar.SetBounds(25, 269, 570, 16);
            Controls.Add(bar);
            install.Text = "Cài và mở app";
            install.SetBounds(355, 301, 145, 33);
            install.Click += async (s, e) => await Run();
            Controls.Add(install);
            cancel.Text = "Đóng";
            cancel.SetBounds(509, 301, 86, 33);
            // During a run this button only signals cancellation; Run's catch and finally restore
            // the form.
            cancel.Click += (s, e) => { if (busy) cancellation.Cancel(); else Close(); };
            Controls.Add(cancel);
            // Closing during a run is refused and turned into a cancel request, so the user must
            // close again once Run has finished.
            FormClosing += (s, e) => { if (busy) { cancellation.Cancel(); e.Cancel = true; } };
            folder.BackColor = Color.FromArgb(27, 17, 26);
            folder.ForeColor = ForeColor;
            StyleButton(install, true);
            StyleButton(browse, false);
            StyleButton(cancel, false);
        }

        /// <summary>
        /// Flat styling needs UseVisualStyleBackColor off, or the chosen BackColor is not applied.
        /// </summary>
        private void StyleButton(Button button, bool primary)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.UseVisualStyleBackColor = false;
            button.BackColor = primary ? Color.FromArgb(243, 184, 197) : Color.FromArgb(43, 25, 43);
            button.ForeColor = primary ? Color.FromArgb(50, 11, 24) : ForeColor;
            button.FlatAppearance.BorderColor = primary ? Color.FromArgb(255, 189, 199) : Color.FromArgb(129, 80, 100);
            button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(255, 198, 209) : Color.FromArgb(58, 33, 55);
        }

        /// <summary>
        /// Called from InstallerCore as the progress callback, possibly off the UI thread.
        /// </summary>
        private void UpdateProgress(string text, int percent)
        {
            if (IsDisposed) return;
            // Calls from other threads are re-queued onto the UI thread and run asynchronously.
            // The IsDisposed check stops late progress reports after the window has closed.
            if (InvokeRequired) { BeginInvoke(new Action(delegate { UpdateProgress(text, percent); })); return; }
            status.Text = text;
            // Out-of-range values are clamped to the bar's 0–100 range, so 130 shows as 100 and -5
            // as 0.
            bar.Value = Math.Max(0, Math.Min(100, percent));
        }

        /// <summary>
        /// Disables inputs, installs, finalizes the folder and launches. On failure or cancel the
        /// form stays open with a message, and Install becomes a retry button.
        /// </summary>
        private async Task Run()
        {
            busy = true;
            install.Enabled = false;
            browse.Enabled = false;
            cancel.Text = "Hủy";
            cancellation = new CancellationTokenSource();
            string installed = null;
            try
            {
                string destination = folder.Text;
                // Looked up at click time, so a ZIP placed next to the installer after the window
                // opened is still used.
                string localArchive = InstallerCore.FindLocalArchive(AppDomain.CurrentDomain.BaseDirectory);
                installed = await InstallerCore.Install(destination, localArchive, UpdateProgress, cancellation.Token);
                string launcher = Path.Combine(destination, "Ixlavel-Start.exe");
                // Skipped when the setup is already running as the launcher in that folder, since
                // the copy would overwrite the running file with itself. Paths are normalized and
                // compared case-insensitively.
                if (!string.Equals(Path.GetFullPath(Application.ExecutablePath), Path.GetFullPath(launcher), StringComparison.OrdinalIgnoreCase))
                    File.Copy(Application.ExecutablePath, launcher, true);
                // Main requires this file next to the executable before it launches without
                // showing setup.
                File.WriteAllText(Path.Combine(destination, "ixlavel-root.txt"), Release.Version);
                // Starts true so that an unchecked box is treated as success and the window
                // closes.
                bool shortcut = true;
                if (desktop.Checked)
                {
                    string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    shortcut = InstallerCore.TryCreateShortcut(Path.Combine(desktopPath, "Ixlavel LIVE.lnk"), launcher, destination, Path.Combine(installed, "Ixlavel LIVE.exe"));
                }
                InstallerCore.Launch(installed);
                // Must be cleared before Close, otherwise the FormClosing handler would cancel the
                // close and signal cancellation.
                busy = false;
                if (shortcut) Close(); else UpdateProgress("Đã cài và mở app. Không tạo được lối tắt Desktop. Có thể mở bằng Ixlavel-Start.exe.", 100);
            }
            catch (OperationCanceledException)
            {
                UpdateProgress("Đã hủy. Bấm thử lại để tiếp tục phần tải còn thiếu.", 0);
            }
            catch (Exception error)
            {
                // InvalidDataException messages are shown as they are; other errors get a "not
                // installed" prefix.
                string message = error is InvalidDataException ? error.Message : "Chưa cài được: " + error.Message;
                // A non-null result means unpacking finished and a later step failed, so the bar
                // is left at 100.
                if (installed != null) message = "Đã giải nén bộ chạy. Chưa hoàn tất mở app: " + error.Message;
                UpdateProgress(message, installed == null ? 0 : 100);
            }
            finally
            {
                busy = false;
                cancellation.Dispose();
                cancellation = null;
                // After a successful Close the controls are disposed and must not be touched.
                if (!IsDisposed)
                {
                    install.Enabled = true;
                    install.Text = "Thử lại / Mở app";
                    browse.Enabled = true;
                    cancel.Text = "Đóng";
                }
            }
        }
    }

    /// <summary>
    /// COM interop declaration of the shell link interface. The method order must match the native
    /// vtable exactly; reordering or removing entries would call the wrong native methods.
    /// </summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int capacity, IntPtr data, uint flags);
        void GetIDList(out IntPtr id);
        void SetIDList(IntPtr id);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder value, int capacity);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string value);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder value, int capacity);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string value);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder value, int capacity);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string value);
        void GetHotkey(out short value);
        void SetHotkey(short value);
        void GetShowCmd(out int value);
        void SetShowCmd(int value);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder value, int capacity, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string value, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string value, uint reserved);
        void Resolve(IntPtr window, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string value);
    }

    /// <summary>
    /// The shell's link object. Creating it asks COM for this class; it is cast to IShellLinkW and
    /// IPersistFile.
    /// </summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    class ShellLinkObject
    {
    }

    static class Program
    {
        /// <summary>
        /// The single-threaded apartment is needed for Windows Forms, the folder dialog and shell
        /// COM objects.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Turn off legacy path handling and long-path blocking so paths longer than the old
            // limit are accepted.
            AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
            AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
            try
            {
                // Non-interactive mode: args[1] is the archive and args[2] the target folder. It
                // installs synchronously with no progress callback and writes the returned path to
                // install-test-result.txt.
                if (args.Length == 3 && args[0] == "--verify-install")
                {
                    string installed = InstallerCore.Install(Path.GetFullPath(args[2]), Path.GetFullPath(args[1]), null, CancellationToken.None).GetAwaiter().GetResult();
                    File.WriteAllText(Path.Combine(args[2], "install-test-result.txt"), installed);
                    return 0;
                }
                string root = AppDomain.CurrentDomain.BaseDirectory;
                string current = Path.Combine(root, "versions", Release.Version);
                string marker = Path.Combine(current, "ixlavel-installed.sha256");
                // Fast path: the root marker exists and the current version's sha256 marker,
                // trimmed, equals Release.Sha.
                if (File.Exists(Path.Combine(root, "ixlavel-root.txt")) && File.Exists(marker) && File.ReadAllText(marker).Trim() == Release.Sha)
                {
                    InstallerCore.Launch(current);
                    return 0;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new SetupForm());
                return 0;
            }
            catch (Exception error)
            {
                // Any error escaping setup or launch is shown in a message box and gives exit code
                // 1.
                MessageBox.Show(error.Message, "Ixlavel LIVE", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}

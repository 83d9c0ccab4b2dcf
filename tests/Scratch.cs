using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using TelvoVia;
using Xunit;

// The tests share the working directory and environment variables, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelvoVia.Tests
{
    static class Scratch
    {
        static readonly string Base = Path.Combine(Path.GetTempPath(), "ixlavel-tests-" + Guid.NewGuid().ToString("N"));

        // Extract's \\?\ staging path is relative under Mono, so the working directory is moved
        // out of the project before any test runs.
        static Scratch()
        {
            Directory.CreateDirectory(Base);
            Environment.CurrentDirectory = Base;
        }

        public static string Folder()
        {
            var folder = Path.Combine(Base, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>A root (a new folder unless given) holding versions/&lt;version&gt; with its marker and the stand-in app.</summary>
        public static string VerifiedRoot(out string version, string root = null)
        {
            root = root ?? Folder();
            version = Path.Combine(root, "versions", Release.Version);
            Directory.CreateDirectory(version);
            File.WriteAllText(Path.Combine(version, "ixlavel-installed.sha256"), Release.Sha + "\n");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Ixlavel LIVE.exe"), Path.Combine(version, "Ixlavel LIVE.exe"));
            return root;
        }

        public static Process Mono(string exe, string arguments, string dataHome)
        {
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false };
            info.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
            return Process.Start(info);
        }

        /// <summary>Waits for the stand-in app's started.txt in the profile that Launch derives from dataHome.</summary>
        public static string WaitForStart(string dataHome, Action pump = null)
        {
            var file = Path.Combine(dataHome, "Ixlavel-LIVE", "Data", "started.txt");
            for (var start = DateTime.UtcNow; !(File.Exists(file) && new FileInfo(file).Length > 0) && DateTime.UtcNow - start < TimeSpan.FromSeconds(30); Thread.Sleep(50))
                if (pump != null) pump();
            return File.ReadAllText(file);
        }
    }
}

/*
 * Registers, uninstalls and updates a per-user desktop app installed under the local application
 * data Programs folder. An uninstall starts in the installed executable. That process confirms
 * with the user, copies itself into a fresh temp folder and starts the copy as a worker, passing
 * its own process id. The worker waits for that process to exit, closes and kills instances of the
 * installed exe, then deletes the install folder, matching shortcuts and the uninstall registry
 * key. Updates read a JSON manifest, check its version, size, SHA-256 and URL, download the zip
 * through the assignable Fetch delegate, verify length and hash, and extract only allow-listed
 * entries into a staging folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class PcInstallation {
    /// <summary>
    /// Per-user uninstall key under HKCU. Register writes its values and RemoveInstalledApp deletes
    /// the whole key tree.
    /// </summary>
    private const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\VelriLiaPC";

    private delegate bool EnumProc(IntPtr window, IntPtr data);

    [DllImport("user32.dll", EntryPoint = "EnumWindows")]
    private static extern bool EnumWindows(EnumProc callback, IntPtr data);

    [DllImport("user32.dll", EntryPoint = "GetWindowText", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr window, StringBuilder text, int length);

    [DllImport("user32.dll", EntryPoint = "PostMessage")]
    private static extern bool PostMessage(IntPtr window, int message, IntPtr wparam, IntPtr lparam);

    internal static string InstallDirectory {
        get {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "VelriLia PC");
        }
    }

    /// <summary>
    /// Resolves to a full path and strips trailing separators, so "C:\App\" and "C:\App" give the
    /// same string. Callers compare the results case-insensitively.
    /// </summary>
    internal static string Canonical(string path) {
        return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Throws unless target resolves to the same folder as expected. It also rejects a target
    /// directory that is itself a reparse point, so a recursive delete never follows a link out of
    /// the install folder. A target that doesn't exist passes the second check.
    /// </summary>
    internal static void ValidateTarget(string target, string expected) {
        if (!string.Equals(Canonical(target), Canonical(expected), StringComparison.OrdinalIgnoreCase)) {
            throw new IOException("설치 경로가 올바르지 않습니다.");
        }
        if (Directory.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) {
            throw new IOException("연결된 설치 폴더는 제거할 수 없습니다.");
        }
    }

    /// <summary>
    /// Integer values become DWORDs in Register and all others become strings. For directory
    /// C:\App\, the icon value is the exe path under C:\App followed by ",0", meaning icon index 0.
    /// The uninstall string quotes that exe path and appends --uninstall, which HandleArguments
    /// recognizes.
    /// </summary>
    internal static Dictionary<string, object> RegistrationValues(string directory, string version) {
        string executable = Path.Combine(Canonical(directory), "VelriLia.exe");
        return new Dictionary<string, object> {
            { "DisplayName", "VelriLia PC (젤리스쿨)" },
            { "DisplayVersion", version },
            { "Publisher", "VelriLia" },
            { "InstallLocation", Canonical(directory) },
            { "DisplayIcon", executable + ",0" },
            { "UninstallString", "\"" + executable + "\" --uninstall" },
            { "URLInfoAbout", "https://learning.example/" },
            { "NoModify", 1 },
            { "NoRepair", 1 }
        };
    }

    /// <summary>
    /// Takes the version from the title of the installed index.html. If the title doesn't match the
    /// pattern, a fixed fallback version is returned. A missing file throws.
    /// </summary>
    internal static string VersionFromFiles(string directory) {
        Match match = Regex.Match(File.ReadAllText(Path.Combine(directory, "content", "index.html")), "<title>VelriLia PC ([0-9.]+)</title>");
        if (!match.Success) {
            return "0.6.72";
        }
        return match.Groups[1].Value;
    }

    /// <summary>
    /// Precondition: directory is the standard install folder and already contains the executable.
    /// CreateSubKey opens an existing key, so registering again overwrites the values. InstallDate
    /// is written in yyyyMMdd form from local time.
    /// </summary>
    internal static void Register(string directory, string version) {
        ValidateTarget(directory, InstallDirectory);
        if (!File.Exists(Path.Combine(directory, "VelriLia.exe"))) {
            throw new IOException("등록할 앱을 찾을 수 없습니다.");
        }
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath)) {
            foreach (KeyValuePair<string, object> value in RegistrationValues(directory, version)) {
                key.SetValue(value.Key, value.Value, value.Value is int ? RegistryValueKind.DWord : RegistryValueKind.String);
            }
            key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        }
    }

    /// <summary>
    /// Returns true when the arguments were an uninstall command, even if it was cancelled or
    /// failed, so the caller should exit. False means normal startup. The two modes run one after
    /// the other in two separate processes.
    /// </summary>
    internal static bool HandleArguments(string[] args) {
        if (args.Length == 1 && args[0] == "--uninstall") {
            Application.EnableVisualStyles();
            try {
                // Only a copy running from the install folder may start an uninstall.
                ValidateTarget(AppDomain.CurrentDomain.BaseDirectory, InstallDirectory);
                if (MessageBox.Show("젤리스쿨 PC를 제거하시겠습니까?\n프로그램과 다운로드한 교재, 바로가기가 삭제됩니다.\n사용자 설정과 학습 기록은 유지됩니다.", "젤리스쿨 PC 제거", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) {
                    return true;
                }
                // The exe copies itself into a unique temp folder so it doesn't run from the
                // folder being deleted. The worker receives this process id so it can wait for
                // this process to exit.
                string helper = Path.Combine(Path.GetTempPath(), "VelriLia-remove-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(helper);
                string uninstaller = Path.Combine(helper, "VelriLia.Remove.exe");
                File.Copy(Application.ExecutablePath, uninstaller);
                Process.Start(new ProcessStartInfo(uninstaller, "--uninstall-worker " + Process.GetCurrentProcess().Id) { UseShellExecute = false, CreateNoWindow = true });
            } catch (Exception error) {
                MessageBox.Show(error.Message, "젤리스쿨 PC 제거", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return true;
        }
        if (args.Length == 2 && args[0] == "--uninstall-worker") {
            Application.EnableVisualStyles();
            try {
                string baseDirectory = Canonical(AppDomain.CurrentDomain.BaseDirectory);
                string temp = Canonical(Path.GetTempPath());
                // The worker only proceeds from a direct child of the temp folder named
                // VelriLia-remove-, so it never deletes the folder it runs from.
                if (!string.Equals(Path.GetDirectoryName(baseDirectory), temp, StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(baseDirectory).StartsWith("VelriLia-remove-", StringComparison.Ordinal)) {
                    throw new IOException("제거 프로그램 경로가 올바르지 않습니다.");
                }
                int parentId;
                // Process ids start at 1, so zero, negative or non-numeric values are rejected
                // before any lookup.
                if (!int.TryParse(args[1], out parentId) || parentId < 1) {
                    throw new IOException("제거 요청이 올바르지 않습니다.");
                }
                // Waits up to 10 seconds for the launcher to exit. ArgumentException means that
                // process is already gone. After a timeout, removal continues anyway.
                try {
                    using (Process parent = Process.GetProcessById(parentId)) {
                        parent.WaitForExit(10000);
                    }
                } catch (ArgumentException) {
                }
                RemoveInstalledApp();
                MessageBox.Show("젤리스쿨 PC를 제거했습니다.", "젤리스쿨 PC 제거", MessageBoxButtons.OK, MessageBoxIcon.Information);
            } catch (Exception error) {
                MessageBox.Show("제거를 완료하지 못했습니다.\n" + error.Message, "젤리스쿨 PC 제거", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Throws on the first reparse point found at the root or anywhere below it, so the later
    /// recursive Directory.Delete only runs on a tree without links. It descends only into entries
    /// whose attributes mark them as directories.
    /// </summary>
    internal static void ValidateTree(string directory) {
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) {
            throw new IOException("연결된 폴더를 발견해 제거를 중단했습니다.");
        }
        foreach (string entry in Directory.EnumerateFileSystemEntries(directory)) {
            FileAttributes attributes = File.GetAttributes(entry);
            if ((attributes & FileAttributes.ReparsePoint) != 0) {
                throw new IOException("연결된 파일을 발견해 제거를 중단했습니다.");
            }
            if ((attributes & FileAttributes.Directory) != 0) {
                ValidateTree(entry);
            }
        }
    }

    private static void RemoveInstalledApp() {
        string directory = Canonical(InstallDirectory);
        string executable = Path.Combine(directory, "VelriLia.exe");
        // Validated before any window or process is touched, so a bad path aborts with nothing
        // closed.
        ValidateTarget(directory, InstallDirectory);
        if (Directory.Exists(directory)) {
            ValidateTree(directory);
        }
        // Posts message 16 to every top-level window whose title starts with the app's title
        // prefix. Returning true keeps the enumeration going. Posting doesn't wait for a reply, so
        // processes may still be running afterward.
        EnumWindows((window, data) => {
            var title = new StringBuilder(512);
            GetWindowText(window, title, title.Capacity);
            if (title.ToString().StartsWith("VelriLia PC ", StringComparison.Ordinal)) {
                PostMessage(window, 16, IntPtr.Zero, IntPtr.Zero);
            }
            return true;
        }, IntPtr.Zero);
        // Kills instances still running from the installed exe. MainModule can throw for processes
        // it can't inspect, and those are skipped. InvalidOperationException means the process
        // already exited. A process still alive after 10 seconds aborts the uninstall with an
        // error.
        foreach (Process process in Process.GetProcessesByName("VelriLia")) {
            using (process) {
                string path;
                try {
                    path = process.MainModule.FileName;
                } catch {
                    continue;
                }
                // Only processes started from this install's exe are killed. Other files named
                // VelriLia are left running.
                if (!string.Equals(Canonical(path), executable, StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }
                try {
                    process.Kill();
                    if (!process.WaitForExit(10000)) {
                        throw new IOException("앱이 아직 실행 중입니다.");
                    }
                } catch (InvalidOperationException) {
                }
            }
        }
        // Checked again right before deletion, because the folder could have changed while
        // processes were being closed.
        ValidateTarget(directory, InstallDirectory);
        if (Directory.Exists(directory)) {
            ValidateTree(directory);
            Directory.Delete(directory, true);
        }
        // Shortcuts on the desktop and in the Start menu Programs folder are deleted only if
        // WScript.Shell resolves their target to the installed exe. Any shortcut that can't be
        // read is left in place.
        foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs }) {
            string root = Environment.GetFolderPath(folder);
            if (string.IsNullOrEmpty(root)) { continue; }
            foreach (string name in new[] { "젤리스쿨 PC.lnk", "VelriLia PC.lnk" }) {
                string link = Path.Combine(root, name);
                if (!File.Exists(link)) { continue; }
                try {
                    dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
                    dynamic shortcut = shell.CreateShortcut(link);
                    if (string.Equals(Canonical(Convert.ToString(shortcut.TargetPath)), executable, StringComparison.OrdinalIgnoreCase)) {
                        File.Delete(link);
                    }
                } catch {
                }
            }
        }
        // Passing false makes a missing key a no-op, so the uninstall can be run again.
        Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false);
    }
}

internal static class LatestPcUpdate {
    private const string Manifest = "https://learning.example/wp-json/pc-release/v1/release";
    /// <summary>
    /// 100 MiB (100 × 1024 × 1024). It caps both the archive download and the summed uncompressed
    /// entry sizes.
    /// </summary>
    private const int Limit = 104857600;

    /// <summary>
    /// Defaults to Download. Apply reads both the manifest and the archive through whatever
    /// function is assigned here.
    /// </summary>
    internal static Func<string, int, byte[]> Fetch = Download;

    /// <summary>
    /// Accepts only an absolute https URI on the one fixed host, with the default port and no user
    /// info; anything else throws. Both the manifest address and the archive URL pass through this
    /// check.
    /// </summary>
    private static Uri TrustedUri(string address) {
        Uri uri;
        if (!Uri.TryCreate(address, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.Host != "learning.example" || !uri.IsDefaultPort || uri.UserInfo != "") {
            throw new IOException("최신 업데이트 주소가 올바르지 않습니다.");
        }
        return uri;
    }

    /// <summary>
    /// Redirects are disabled so every request stays on the host that TrustedUri checked. A 3xx
    /// reply then fails the OK check. The body is read in 64 KiB chunks. It throws as soon as the
    /// running total would pass maximum, before that chunk is stored.
    /// </summary>
    private static byte[] Download(string address, int maximum) {
        var request = (HttpWebRequest)WebRequest.Create(TrustedUri(address));
        request.AllowAutoRedirect = false;
        request.Timeout = 30000;
        request.ReadWriteTimeout = 45000;
        request.UserAgent = "VelriLia-Setup-Latest/1.0";
        using (var response = (HttpWebResponse)request.GetResponse())
        using (Stream stream = response.GetResponseStream())
        using (var buffer = new MemoryStream()) {
            if (response.StatusCode != HttpStatusCode.OK) {
                throw new IOException("최신 업데이트를 가져오지 못했습니다.");
            }
            var chunk = new byte[65536];
            int read;
            while ((read = stream.Read(chunk, 0, chunk.Length)) > 0) {
                if (buffer.Length + read > maximum) {
                    throw new IOException("업데이트 크기가 올바르지 않습니다.");
                }
                buffer.Write(chunk, 0, read);
            }
            return buffer.ToArray();
        }
    }

    /// <summary>
    /// The checks run in order. The manifest must fit in 64 KiB, both as a download and as JSON. It
    /// needs a parseable version, a byte count from 1 to Limit, a 64-digit hex sha256, and a URL
    /// that passes TrustedUri and the path check. Only after the download matches both the exact
    /// length and the hash does extraction start.
    /// </summary>
    internal static void Apply(string staging) {
        var serializer = new JavaScriptSerializer { MaxJsonLength = 65536 };
        var manifest = serializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Fetch(Manifest, 65536)));
        object value;
        Version version;
        if (!manifest.TryGetValue("version", out value) || !Version.TryParse(Convert.ToString(value), out version)) {
            throw new IOException("업데이트 버전 정보가 올바르지 않습니다.");
        }
        long size;
        if (!manifest.TryGetValue("bytes", out value) || !long.TryParse(Convert.ToString(value), out size) || size < 1 || size > Limit) {
            throw new IOException("업데이트 크기 정보가 올바르지 않습니다.");
        }
        if (!manifest.TryGetValue("sha256", out value) || !Regex.IsMatch(Convert.ToString(value), @"\A[0-9a-fA-F]{64}\z")) {
            throw new IOException("업데이트 검증 정보가 올바르지 않습니다.");
        }
        string hash = Convert.ToString(value);
        if (!manifest.TryGetValue("url", out value)) {
            throw new IOException("업데이트 주소가 없습니다.");
        }
        Uri address = TrustedUri(Convert.ToString(value));
        // The path must sit under the release plugin folder and end in -update.zip, so the
        // manifest can't point elsewhere on the same host.
        if (!address.AbsolutePath.StartsWith("/wp-content/plugins/pc-release/", StringComparison.Ordinal) || !address.AbsolutePath.EndsWith("-update.zip", StringComparison.Ordinal)) {
            throw new IOException("업데이트 파일 주소가 올바르지 않습니다.");
        }
        byte[] data = Fetch(address.AbsoluteUri, Limit);
        if (data.LongLength != size) {
            throw new IOException("업데이트 파일 크기가 일치하지 않습니다.");
        }
        using (SHA256 sha = SHA256.Create()) {
            // BitConverter gives "AB-CD-..." form, so the dashes are removed before the
            // case-insensitive compare with the manifest hash.
            if (!string.Equals(BitConverter.ToString(sha.ComputeHash(data)).Replace("-", ""), hash, StringComparison.OrdinalIgnoreCase)) {
                throw new IOException("업데이트 파일 검증에 실패했습니다.");
            }
        }
        ApplyArchive(data, staging);
    }

    /// <summary>
    /// Validates every entry before writing anything, so a rejected archive leaves staging
    /// untouched. Allowed names are the exe at the root or flat content/ files named with letters,
    /// digits, _ or - and ending in js, css, html or ico. The archive needs 2 to 300 entries, no
    /// case-insensitive duplicates, a declared total within Limit, and both the exe and
    /// content/index.html.
    /// </summary>
    internal static void ApplyArchive(byte[] bytes, string staging) {
        // The trailing separator makes the prefix check exact: with root C:\stage\, the path
        // C:\stage2\x doesn't match.
        string root = Path.GetFullPath(staging).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using (var stream = new MemoryStream(bytes))
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Read)) {
            if (archive.Entries.Count < 2 || archive.Entries.Count > 300) {
                throw new IOException("업데이트 파일 목록이 올바르지 않습니다.");
            }
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            foreach (ZipArchiveEntry entry in archive.Entries) {
                string name = entry.FullName;
                if (name != "VelriLia.exe" && !Regex.IsMatch(name, @"\Acontent/[A-Za-z0-9_-]+\.(js|css|html|ico)\z")) {
                    throw new IOException("업데이트에 허용되지 않은 파일이 있습니다.");
                }
                if (!names.Add(name) || entry.Length < 0 || (total += entry.Length) > Limit) {
                    throw new IOException("업데이트 파일 목록이 올바르지 않습니다.");
                }
                string path = Path.GetFullPath(Path.Combine(root, name));
                // Rejects any name that resolves outside staging.
                if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) {
                    throw new IOException("업데이트 파일 경로가 올바르지 않습니다.");
                }
            }
            if (!names.Contains("VelriLia.exe") || !names.Contains("content/index.html")) {
                throw new IOException("업데이트 필수 파일이 없습니다.");
            }
            // A second pass writes the files. Folders are created as needed, and File.Create
            // overwrites files that already exist.
            foreach (ZipArchiveEntry entry in archive.Entries) {
                string path = Path.GetFullPath(Path.Combine(root, entry.FullName));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (Stream source = entry.Open())
                using (FileStream destination = File.Create(path)) {
                    source.CopyTo(destination);
                }
            }
        }
    }
}

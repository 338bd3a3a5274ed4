/*
 * Runs the update and install path with LatestPcUpdate.Fetch replaced by an in-memory server and
 * XDG_DATA_HOME pointed at a temporary folder. Zip builds an archive from entry names, and Serve
 * builds a manifest for that archive and installs a Fetch that returns one or the other. Each test
 * then checks either the installed files and uninstall registry values, or that a refused
 * manifest, download or archive throws an IOException with an exact message. In the refusal cases
 * the test also checks that the target folder stays empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Xunit;

// One class, so the tests that replace Fetch and XDG_DATA_HOME never run in parallel.
public class UpdateTests : IDisposable {
    private const string Manifest = "https://learning.example/wp-json/pc-release/v1/release";
    private const string Url = "https://learning.example/wp-content/plugins/pc-release/velrilia-pc-update.zip";
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\VelriLiaPC";
    private readonly string temp = Path.Combine(Path.GetTempPath(), "VelriLia-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Saved so Dispose can put the real Fetch back after Serve replaces it.
    /// </summary>
    private readonly Func<string, int, byte[]> fetch = LatestPcUpdate.Fetch;

    public UpdateTests() {
        Directory.CreateDirectory(temp);
    }

    public void Dispose() {
        LatestPcUpdate.Fetch = fetch;
        Directory.Delete(temp, true);
    }

    private static byte[] Zip(params string[] names) {
        using (var stream = new MemoryStream()) {
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create)) {
                foreach (string name in names) {
                    using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) {
                        // Only content/index.html gets a title holding the version string. Every
                        // other entry holds its own name as text.
                        writer.Write(name == "content/index.html" ? "<title>VelriLia PC 0.7.1</title>" : name);
                    }
                }
            }
            // Read only after the archive is disposed, since ZipArchive writes its central
            // directory on disposal.
            return stream.ToArray();
        }
    }

    // Answers as the release server would, with one manifest field replaced when field is set.
    private static void Serve(byte[] zip, string field = null, string value = null) {
        var fields = new Dictionary<string, string> { { "version", "\"0.7.1\"" }, { "bytes", zip.Length.ToString() }, { "url", "\"" + Url + "\"" } };
        using (SHA256 sha = SHA256.Create()) {
            // Uppercase hex of the real archive's digest with the dashes removed, so "AB-CD"
            // becomes "ABCD".
            fields["sha256"] = "\"" + BitConverter.ToString(sha.ComputeHash(zip)).Replace("-", "") + "\"";
        }
        if (field != null) {
            // Values are raw JSON text, so string values carry their own quotes and numbers do
            // not.
            fields[field] = value;
        }
        byte[] manifest = Encoding.UTF8.GetBytes("{" + string.Join(",", fields.Select(f => "\"" + f.Key + "\":" + f.Value)) + "}");
        // Every address other than the manifest address gets the archive, and the size limit
        // argument is ignored.
        LatestPcUpdate.Fetch = (address, maximum) => address == Manifest ? manifest : zip;
    }

    [Fact]
    public void StartInstallsAndRegistersTheLatestUpdate() {
        string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // The assertions below expect the install folder at Programs/VelriLia PC under this
        // folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp);
        try {
            Serve(Zip("VelriLia.exe", "content/index.html"));
            // An empty argument list is not handled by HandleArguments, so Main installs the
            // update and registers it.
            Program.Main(new string[0]);
            string executable = Path.Combine(temp, "Programs", "VelriLia PC", "VelriLia.exe");
            Assert.True(File.Exists(executable));
            Assert.True(File.Exists(Path.Combine(temp, "Programs", "VelriLia PC", "content", "index.html")));
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Key)) {
                Assert.Equal("0.7.1", key.GetValue("DisplayVersion"));
                // The executable path is quoted so a path with spaces stays one argument.
                Assert.Equal("\"" + executable + "\" --uninstall", key.GetValue("UninstallString"));
                Assert.Equal(1, key.GetValue("NoModify"));
            }
        } finally {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            // Passing false means cleanup does not throw when a failed run never created the key.
            Registry.CurrentUser.DeleteSubKeyTree(Key, false);
        }
    }

    [Theory]
    [InlineData("version", "\"latest\"", "업데이트 버전 정보가 올바르지 않습니다.")]
    [InlineData("bytes", "0", "업데이트 크기 정보가 올바르지 않습니다.")]
    [InlineData("sha256", "\"abc\"", "업데이트 검증 정보가 올바르지 않습니다.")]
    [InlineData("url", "\"https://learning.example:8443/wp-content/plugins/pc-release/x-update.zip\"", "최신 업데이트 주소가 올바르지 않습니다.")]
    [InlineData("url", "\"https://learning.example/wp-content/uploads/x-update.zip\"", "업데이트 파일 주소가 올바르지 않습니다.")]
    [InlineData("bytes", "1", "업데이트 파일 크기가 일치하지 않습니다.")]
    [InlineData("sha256", "\"0000000000000000000000000000000000000000000000000000000000000000\"", "업데이트 파일 검증에 실패했습니다.")]
    public void RefusedManifestOrDownloadWritesNothing(string field, string value, string message) {
        // Only one manifest field differs from a valid manifest, so each message pins down which
        // check refused it.
        Serve(Zip("VelriLia.exe", "content/index.html"), field, value);
        Assert.Equal(message, Assert.Throws<IOException>(() => LatestPcUpdate.Apply(temp)).Message);
        Assert.Empty(Directory.EnumerateFileSystemEntries(temp));
    }

    [Theory]
    [InlineData("업데이트에 허용되지 않은 파일이 있습니다.", "VelriLia.exe", "content/index.html", "content/app.exe")]
    [InlineData("업데이트 필수 파일이 없습니다.", "VelriLia.exe", "content/main.js")]
    [InlineData("업데이트 파일 목록이 올바르지 않습니다.", "VelriLia.exe", "content/index.html", "content/INDEX.html")]
    public void RefusedArchiveWritesNothing(string message, params string[] names) {
        // ApplyArchive is tested without any manifest. In the third case, a name that differs from
        // a required one only in letter case is refused as a bad file list.
        Assert.Equal(message, Assert.Throws<IOException>(() => LatestPcUpdate.ApplyArchive(Zip(names), temp)).Message);
        Assert.Empty(Directory.EnumerateFileSystemEntries(temp));
    }
}

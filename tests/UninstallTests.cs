/*
 * Tests the uninstall guards of PcInstallation against real folders and symbolic links inside a
 * fresh temporary directory for each test. Links are made by calling symlink from libc, so these
 * tests need a platform whose libc exports it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

public class UninstallTests : IDisposable {
    private readonly string temp = Path.Combine(Path.GetTempPath(), "VelriLia-test-" + Guid.NewGuid().ToString("N"));

    [DllImport("libc")]
    private static extern int symlink(string target, string link);

    public UninstallTests() {
        Directory.CreateDirectory(temp);
    }

    public void Dispose() {
        Directory.Delete(temp, true);
    }

    [Fact]
    public void ValidateTargetTakesOnlyTheInstallFolderItself() {
        string install = Path.Combine(temp, "VelriLia PC");
        Directory.CreateDirectory(install);
        // A trailing slash still names the install folder itself, so this call must not throw.
        PcInstallation.ValidateTarget(install + "/", install);
        Assert.Throws<IOException>(() => PcInstallation.ValidateTarget(temp, install));
        string link = Path.Combine(temp, "link");
        symlink(install, link);
        // A link is refused even when it is the very path given as the install folder.
        Assert.Throws<IOException>(() => PcInstallation.ValidateTarget(link, link));
    }

    [Fact]
    public void ValidateTreeRefusesALinkAtAnyDepth() {
        string deep = Path.Combine(temp, "a", "b");
        Directory.CreateDirectory(deep);
        // The same tree passes before any link exists, so the throw below comes only from the link
        // added two levels down.
        PcInstallation.ValidateTree(temp);
        File.WriteAllText(Path.Combine(temp, "a", "file.js"), "");
        symlink(Path.Combine(temp, "a", "file.js"), Path.Combine(deep, "link.js"));
        Assert.Throws<IOException>(() => PcInstallation.ValidateTree(temp));
    }
}

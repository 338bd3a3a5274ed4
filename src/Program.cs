using System;

internal static class Program {
    [STAThread]
    internal static void Main(string[] args) {
        // --uninstall and --uninstall-worker end here. Anything else installs the latest update.
        if (PcInstallation.HandleArguments(args)) {
            return;
        }
        string directory = PcInstallation.InstallDirectory;
        LatestPcUpdate.Apply(directory);
        PcInstallation.Register(directory, PcInstallation.VersionFromFiles(directory));
    }
}

/*
 * Runs Example.exe under mono as separate processes and drives it through the Squirrel hook
 * command lines, as Squirrel would call them. Each process gets a fresh temporary home. The test
 * then reads the shortcuts, files and registry folders that the example left under that home. Mono
 * keeps the current user's registry as folders below home/.mono/registry, one per key, each
 * holding a values.xml. The test expects those folder names in lower case.
 */
namespace Installer.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using Xunit;

    public class ExampleTests
    {
        /// <summary>
        /// The example is expected next to the test assembly, so the build must copy it there.
        /// </summary>
        private static readonly string Example = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Example.exe");

        [Fact]
        public void InstallAndUpdateHooksWriteEntriesShortcutsAndKeyAndUninstallHookRemovesThem()
        {
            // The "N" format gives 32 hex digits without hyphens. Each run therefore gets a home
            // of its own, and nothing left by an earlier run is seen.
            var home = Path.Combine(Path.GetTempPath(), "installer-example-" + Guid.NewGuid().ToString("N"));
            var localAppData = Path.Combine(home, "data");
            var software = Path.Combine(home, ".mono", "registry", "CurrentUser", "software");
            var uninstallEntry = Path.Combine(software, "microsoft", "windows", "currentversion", "uninstall", "deepl");
            var contextMenuKey = Path.Combine(software, "classes", "*", "shell", "deepl");
            // Both app data folders exist before install. The asserts then show that only the
            // plain DeepL folder gets a Programs shortcut, and that uninstall removes both
            // folders, leaving the data folder empty.
            Directory.CreateDirectory(Path.Combine(localAppData, "DeepL"));
            Directory.CreateDirectory(Path.Combine(localAppData, "DeepL SE"));
            try
            {
                // Run joins the output of all three processes, so the statistic line may come from
                // any of the install, first-run or updated hooks.
                Assert.Contains("Statistic: installed", Run(home, "--squirrel-install 1.0.0", "--squirrel-firstrun", "--squirrel-updated 1.1.0"));

                var displayIcon = Values(uninstallEntry)["DisplayIcon"];
                Assert.Equal(Path.Combine(localAppData, "DeepL", "app.ico"), displayIcon);
                Assert.True(File.Exists(displayIcon));
                Assert.True(File.Exists(Path.Combine(home, "Programs", "DeepL.lnk")));
                Assert.False(Directory.Exists(Path.Combine(home, "Programs", "DeepL SE")));
                Assert.True(File.Exists(Path.Combine(home, "DeepL.lnk")));
                // The default value of a key is stored with an empty name. The command must quote
                // the example's full path and pass the file as "%1".
                Assert.Equal($"\"{Example}\" \"%1\"", Values(Path.Combine(contextMenuKey, "command"))[string.Empty]);

                // Uninstall runs as a fourth process of its own, after the asserts on what install
                // left.
                Assert.Contains("Statistic: uninstalled", Run(home, "--squirrel-uninstall 1.0.0"));

                Assert.False(Directory.Exists(uninstallEntry));
                Assert.False(Directory.Exists(contextMenuKey));
                Assert.False(File.Exists(Path.Combine(home, "Programs", "DeepL.lnk")));
                Assert.False(File.Exists(Path.Combine(home, "DeepL.lnk")));
                Assert.Empty(Directory.GetFileSystemEntries(localAppData));
            }
            finally
            {
                // Deleting in finally removes the whole home even when an assertion fails partway.
                Directory.Delete(home, true);
            }
        }

        /// <summary>
        /// Runs the example once for each command line, with home, app data and working directory
        /// in the given folder, and gives what it printed.
        /// </summary>
        private static string Run(string home, params string[] commandLines)
        {
            // The command lines run one after another, each in its own process, and their outputs
            // are joined in the same order.
            return string.Concat(commandLines.Select(arguments =>
            {
                var startInfo = new ProcessStartInfo("mono", $"\"{Example}\" {arguments}")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WorkingDirectory = home,
                };
                startInfo.EnvironmentVariables["HOME"] = home;
                startInfo.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, "data");
                startInfo.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, "config");
                // Removing the feed variable from the child's environment keeps a value set in the
                // test process from reaching the example. The choice between Zero Install and
                // Squirrel turns on that variable.
                startInfo.EnvironmentVariables.Remove("ZEROINSTALL_FEED_URI");
                using var process = Process.Start(startInfo);
                // Standard output is read to its end before WaitForExit. Standard error serves
                // only as the failure message when the exit code is not 0.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, process.StandardError.ReadToEnd());
                return output;
            }));
        }

        /// <summary>
        /// The values of a key in Mono's registry, which keeps each key as a folder with values.xml.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> Values(string keyFolder) =>
            XDocument.Load(Path.Combine(keyFolder, "values.xml")).Root.Elements("value")
                .ToDictionary(value => (string)value.Attribute("name"), value => value.Value);
    }
}

// Stand-in for Squirrel's update manager, written from the calls that the installer makes. Releases
// are listed in RELEASES files: the remote one at the update URL (an http URL, read through the
// IFileDownloader, or a folder path) and the local one in "packages" under the app's root folder.
// Only full packages are applied: their lib\<framework>\ files go into "app-<version>".
namespace Squirrel
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading.Tasks;
    using Microsoft.Win32;
    using Squirrel.Shell;

    public class UpdateManager : IDisposable
    {
        private const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

        private readonly string urlOrPath;
        private readonly string applicationName;
        private readonly IFileDownloader urlDownloader;

        public UpdateManager(string urlOrPath, string applicationName, string? rootDirectory, IFileDownloader? urlDownloader)
        {
            this.urlOrPath = urlOrPath;
            this.applicationName = applicationName;
            this.RootAppDirectory = rootDirectory
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), applicationName);
            this.urlDownloader = urlDownloader ?? new FileDownloader(new WebClient());
        }

        public string RootAppDirectory { get; }

        private string PackagesDirectory => Path.Combine(this.RootAppDirectory, "packages");

        private string LocalReleasesFile => Path.Combine(this.PackagesDirectory, "RELEASES");

        /// <summary>
        /// Current is the newest local release, future the newest remote one; the remote full
        /// packages newer than current are to be applied.
        /// </summary>
        public async Task<UpdateInfo> CheckForUpdate(bool ignoreDeltaUpdates, Action<int>? progress, UpdaterIntention intention)
        {
            // ignoreDeltaUpdates, progress and intention are not read in this stub: delta entries
            // are always left out and no progress is reported. Squirrel reports progress through
            // the callback and can update from delta packages.
            var remote = ReleaseEntry.ParseReleaseFile(Encoding.UTF8.GetString(await this.Read("RELEASES").ConfigureAwait(false)));
            var current = Newest(this.LocalReleases());
            var toApply = remote.Where(release => !release.IsDelta && (current == null || release.Version > current.Version)).ToList();
            return new UpdateInfo(current, Newest(remote), toApply);
        }

        public async Task DownloadReleases(IEnumerable<ReleaseEntry> releasesToDownload, Action<int>? progress)
        {
            // progress is never called in this stub, unlike Squirrel, which reports download
            // progress through it.
            Directory.CreateDirectory(this.PackagesDirectory);
            foreach (var release in releasesToDownload)
            {
                var data = await this.Read(release.Filename).ConfigureAwait(false);
                using var sha1 = SHA1.Create();
                var hash = BitConverter.ToString(sha1.ComputeHash(data)).Replace("-", string.Empty);
                if (!string.Equals(hash, release.SHA1, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException($"SHA1 of {release.Filename} is {hash}, not {release.SHA1}.");
                }

                File.WriteAllBytes(Path.Combine(this.PackagesDirectory, release.Filename), data);
            }
        }

        public Task ApplyReleases(UpdateInfo updateInfo, Action<int>? progress)
        {
            return Task.Run(() =>
            {
                // Only the newest full package is unpacked in this stub, and progress is not
                // reported, whereas Squirrel can also apply delta packages and reports progress.
                var release = Newest(updateInfo.ReleasesToApply);
                if (release == null)
                {
                    return;
                }

                var appDirectory = Path.Combine(this.RootAppDirectory, "app-" + release.Version);
                using (var package = new ZipArchive(File.OpenRead(Path.Combine(this.PackagesDirectory, release.Filename))))
                {
                    foreach (var entry in package.Entries)
                    {
                        var parts = entry.FullName.Split('/', '\\');
                        if (parts.Length > 2 && parts[0] == "lib" && entry.Name.Length > 0)
                        {
                            var target = Path.Combine(appDirectory, Path.Combine(parts.Skip(2).ToArray()));
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            using var source = entry.Open();
                            using var file = File.Create(target);
                            source.CopyTo(file);
                        }
                    }
                }

                File.AppendAllLines(this.LocalReleasesFile, new[] { release.EntryAsString });
            });
        }

        public Task CreateUninstallerRegistryEntry()
        {
            using var key = Registry.CurrentUser.CreateSubKey(UninstallKeyPath + this.applicationName);
            key.SetValue("DisplayName", this.applicationName);
            key.SetValue("DisplayVersion", Newest(this.LocalReleases())?.Version.ToString() ?? string.Empty);
            key.SetValue("InstallLocation", this.RootAppDirectory);
            key.SetValue("UninstallString", $"\"{Path.Combine(this.RootAppDirectory, "Update.exe")}\" --uninstall");
            return Task.CompletedTask;
        }

        public void RemoveUninstallerRegistryEntry()
        {
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKeyPath + this.applicationName, false);
        }

        /// <summary>
        /// Writes Start Menu\Programs\&lt;company&gt;\&lt;product&gt;.lnk for the entry assembly.
        /// </summary>
        public void CreateShortcutForThisExe()
        {
            var exe = Assembly.GetEntryAssembly().Location;
            var shortcut = ShortcutForThisExe();
            Directory.CreateDirectory(Path.GetDirectoryName(shortcut));
            using var link = new ShellLink { Target = exe, IconPath = exe, WorkingDirectory = Path.GetDirectoryName(exe) };
            link.Save(shortcut);
        }

        public void RemoveShortcutForThisExe()
        {
            var shortcut = ShortcutForThisExe();
            File.Delete(shortcut);
            var folder = Path.GetDirectoryName(shortcut);
            if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
            {
                Directory.Delete(folder);
            }
        }

        /// <summary>
        /// Disposing does nothing in this stub, while Squirrel's update manager releases its update
        /// lock here.
        /// </summary>
        public void Dispose()
        {
        }

        private static ReleaseEntry? Newest(IEnumerable<ReleaseEntry> releases) => releases.OrderBy(release => release.Version.Version).LastOrDefault();

        private static string ShortcutForThisExe()
        {
            var entry = Assembly.GetEntryAssembly();
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                "Programs",
                entry.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? string.Empty,
                (entry.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? entry.GetName().Name) + ".lnk");
        }

        private List<ReleaseEntry> LocalReleases()
        {
            return File.Exists(this.LocalReleasesFile)
                ? ReleaseEntry.ParseReleaseFile(File.ReadAllText(this.LocalReleasesFile))
                : new List<ReleaseEntry>();
        }

        private async Task<byte[]> Read(string fileName)
        {
            if (Uri.TryCreate(this.urlOrPath, UriKind.Absolute, out var uri) && uri.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                var url = new UriBuilder(uri) { Path = uri.AbsolutePath.TrimEnd('/') + "/" + fileName };
                return await this.urlDownloader.DownloadUrl(url.Uri.AbsoluteUri).ConfigureAwait(false);
            }

            return File.ReadAllBytes(Path.Combine(this.urlOrPath, fileName));
        }
    }
}

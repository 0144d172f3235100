/*
 * Installs, updates and uninstalls the app through Squirrel, and manages its login autorun.
 * HandleEvents sends Squirrel's install, update, uninstall and first-run hooks to handlers. Those
 * handlers add or remove the Explorer context-menu key, the Start-menu shortcut, the uninstaller
 * entry and icon, and a Startup-folder shortcut. Each step is wrapped in Run or
 * RunWithUpdateManager, so a failing step is logged and the rest still run. CheckForUpdates calls
 * UpdateApp, which checks, downloads and applies releases, retries once without deltas, and then
 * raises NewVersionDownloaded for a newer version. UpdateApp shares IsUpdateActive and webClient
 * with WaitUntilUpdateComplete, which polls them and can cancel a slow download.
 */
using System.Net;
using Squirrel;

namespace DeepL.Views.Installer
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;
    using System.Reflection;
    using NuGet;
    using DeepL.NativeApps.Windows.Texts;
    using DeepL.Utilities.Extensions;
    using DeepL.Utilities.Logging;
    using DeepL.Utilities.Process;
    using DeepL.ViewModels.App;
    using DeepL.ViewModels.Account;
    using DeepL.ViewModels.Installer;
    using DeepL.Utilities.Url;
    using DeepL.ViewModels.Registry;
    using System.Threading.Tasks;

    public class SquirrelInstaller : ISquirrelInstaller, IInstaller, IAutoRunRepository
    {
        /// <summary>
        /// Icon file name, looked up next to the running exe and copied into the root app directory
        /// for the uninstall entry.
        /// </summary>
        private static readonly string appIcoPath = "app.ico";
        /// <summary>
        /// Legacy per-login Run key; it is only read and cleaned up during autorun migration.
        /// </summary>
        private static readonly string autoRunKeyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// The `*` class makes this context-menu verb apply to all file types, narrowed by the
        /// AppliesTo value.
        /// </summary>
        private static readonly string shellKey = @"SOFTWARE\Classes\*\shell\DeepL";
        /// <summary>
        /// Ends in a backslash because the app name is appended to it in the constructor.
        /// </summary>
        private static readonly string uninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        /// <summary>
        /// With the 100 ms poll, a download is only cancelled after more than 300 polls, and
        /// waiting stops after at most 600 polls.
        /// </summary>
        private static readonly int downloadCancelWaitInMilliseconds = 30000;  // wait for download cancel: 30 sec
        private static readonly int updateCompletedCheckInMilliseconds = 100;  // check for updates every: 0.1 sec
        private static readonly int updateTotalWaitInMilliseconds = 60000;     // total update wait time: 1 min

        // remove on uninstall
        private static readonly string startupShellFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Startup), "DeepL.lnk");

        // Start-menu Programs folder, where install moves the shortcut
        private static readonly string startMenuFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), @"Programs");
        /// <summary>
        /// Old Start-menu layout: creating a shortcut moves it from this folder to the Programs
        /// root, and removal moves it back.
        /// </summary>
        private static readonly string startMenuDeepLShortcutFolder = Path.Combine(startMenuFolder, "DeepL SE");
        private static readonly string oldStartMenuShortcutFile = Path.Combine(startMenuDeepLShortcutFolder, "DeepL.lnk");
        private static readonly string newStartMenuShortcutFile = Path.Combine(startMenuFolder, "DeepL.lnk");
        /// <summary>
        /// Falls back to the executing assembly when there is no entry assembly. This path is the
        /// target of the shortcuts, the icon and the context-menu command.
        /// </summary>
        private static readonly string exeLocation = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location;

        private readonly IInstallerViewModel installerViewModel;
        private readonly IAppInfoViewModel appInfo;
        private readonly ILogger logger;
        private readonly IUserIdRepository userIdRepository;
        private readonly IAppSpecificPathsViewModel appSpecificPaths;
        private readonly IRegistryManager registryManager;
        private readonly IUrl uninstallUrl;
        /// <summary>
        /// Caches the last known autorun state so that readers need not check the file system.
        /// </summary>
        private readonly BehaviorSubject<bool> observeIsAutorunEnabled;
        private readonly IRegistryKeyInfo shellKeyInfo;
        private readonly IRegistryKeyInfo uninstallKeyInfo;

        /// <summary>
        /// Set by CreateFileDownloader, disposed and cleared by UpdateApp, and read by
        /// WaitUntilUpdateComplete to cancel a busy download; it is null whenever no update
        /// download is in progress.
        /// </summary>
        private WebClient? webClient;

        /// <summary>
        /// The empty default delegate lets the event be raised without a null check.
        /// </summary>
        public event EventHandler<NewVersionDownloadedEventArgs> NewVersionDownloaded = delegate
        {
        };

        public SquirrelInstaller(
            IInstallerViewModel installerViewModel,
            IAppInfoViewModel appInfo,
            ILogger logger,
            IUserIdRepository userIdRepository,
            IAppSpecificPathsViewModel appSpecificPaths,
            IRegistryManager registryManager,
            CompositeDisposable compositeDisposable)
        {
            this.installerViewModel = installerViewModel;
            this.appInfo = appInfo;
            this.logger = logger;
            this.userIdRepository = userIdRepository;
            this.appSpecificPaths = appSpecificPaths;
            this.registryManager = registryManager;

            // Both URLs are captured once here, so later changes on the view model are not seen.
            this.UpdateUrl = installerViewModel.UpdateUrl;
            this.uninstallUrl = installerViewModel.UninstallUrl;

            // Resolves the registry key descriptors up front; the keys themselves are opened only
            // when needed.
            this.shellKeyInfo = this.registryManager.Get(shellKey);
            this.uninstallKeyInfo = this.registryManager.Get(uninstallKeyPath + this.appInfo.AppName);

            // Seeded with the state before migration, so subscribers always receive a value.
            this.observeIsAutorunEnabled = new BehaviorSubject<bool>(this.IsAutorunEnabled())
                .DisposeLaterBy(compositeDisposable);
            // Runs after the subject exists and can itself enable autorun, so the state is read
            // again after it.
            this.TryMigrateToNewAutoRunBehaviour();
            this.observeIsAutorunEnabled.OnNext(this.IsAutorunEnabled());
        }

        public bool IsFirstRun { get; private set; }

        public bool IsUpdateActive { get; private set; }

        /// <summary>
        /// Resolves to the parent of the exe's folder plus AppName.exe. For example,
        /// ...\app-1.2\Foo.exe with AppName "Bar" gives ...\app-1.2\..\Bar.exe.
        /// </summary>
        private string RestartExePath => Path.Combine(Path.GetDirectoryName(exeLocation) ?? Environment.CurrentDirectory, "..", $"{this.appInfo.AppName}.exe");

        public bool CanRestart => File.Exists(this.RestartExePath);

        public bool IsZeroInstall => false;

        private IUrl UpdateUrl { get; }

        /// <summary>
        /// Starts the launcher only if it exists and does not end the current process.
        /// </summary>
        public void Restart()
        {
            if (File.Exists(this.RestartExePath))
            {
                Process.Start(this.RestartExePath);
            }
        }

        /// <summary>
        /// Any non-null Uninstalled value under the settings key counts as a reinstall. A missing
        /// key or value reports a fresh install, and registry errors are logged by Run.
        /// </summary>
        public void DoFirstRunRoutine()
        {
            this.Run(() =>
            {
                var registryKeyInfo = this.registryManager.Get(Constants.DeepLRegistrySettings);
                using var key = registryKeyInfo.OpenKey();
                if (key?.GetValue(Constants.DeepLRegistrySettingsUninstalled) is { })
                {
                    this.appInfo.PublishReinstalledStatistic();
                }
                else
                {
                    this.appInfo.PublishInstalledStatistic();
                }
            });
        }

        public void OnRemoval()
        {
            // nothing to do
        }

        /// <summary>
        /// UpdateApp sets IsUpdateActive before its first await, so by the time a check has been
        /// started, another call already sees the flag and returns.
        /// </summary>
        public void CheckForUpdates()
        {
            if (!this.IsUpdateActive)
            {
                this.CheckForUpdatesCore();
            }
        }

        /// <summary>
        /// Calls to this method are removed from builds without RELEASE, which makes
        /// CheckForUpdates a no-op there.
        /// </summary>
        [Conditional(Constants.Release)]
        private void CheckForUpdatesCore()
        {
            var updateInfo = this.UpdateApp();
            // UpdateApp returns null when the check failed; RaiseNewVersionDownloaded ignores that
            // case.
            updateInfo.ContinueWith(t =>
            {
                if (t.IsCompleted)
                {
                    this.RaiseNewVersionDownloaded(t.Result);
                }
            });
        }

        /// <summary>
        /// Stores the client in the field so UpdateApp can dispose it and WaitUntilUpdateComplete
        /// can cancel it. The system proxy is used with the current user's default credentials.
        /// </summary>
        private IFileDownloader CreateFileDownloader()
        {
            this.webClient = new WebClient();
            if (WebRequest.DefaultWebProxy is { } proxy)
            {
                proxy.Credentials = CredentialCache.DefaultCredentials;
                this.webClient.Proxy = proxy;
            }

            var authentication = this.installerViewModel.UpdateUrlAuthentication;
            if (authentication.IsValid)
            {
                // The header becomes "Scheme Parameter". It is set only when the authentication
                // object reports itself valid.
                this.webClient.Headers[HttpRequestHeader.Authorization] = $"{authentication.Scheme} {authentication.Parameter}";
            }

            return new FileDownloader(this.webClient);
        }

        /// <summary>
        /// Only UpdateApp passes true. Lifecycle helpers pass null, which lets UpdateManager pick
        /// its own downloader and leaves the webClient field untouched.
        /// </summary>
        private UpdateManager CreateUpdateManager(bool useCustomFileDownloader)
        {
            return new UpdateManager(
                this.UpdateUrl.FullPathWithQuery,
                this.appInfo.AppName,
                null,
                useCustomFileDownloader ? this.CreateFileDownloader() : null);
        }

        private void CreateShellRegistryEntry()
        {
            using var key = this.shellKeyInfo.CreateOrOpenKey();
            // The default value is the menu text. AppliesTo joins the extensions, so [".txt",
            // ".docx"] becomes ".txt OR .docx", and Single limits the verb to one selected file.
            key.SetValue(string.Empty, Texts.app_windows_menu_shortcut);
            key.SetValue("Icon", exeLocation);
            key.SetValue("AppliesTo", string.Join(" OR ", this.installerViewModel.ContextMenuSupportedFileExtensions));
            key.SetValue("MultiSelectModel", "Single");

            using var command = key.CreateSubKey("command");
            // Quotes both the exe path and %1 so that paths containing spaces reach the app as one
            // argument.
            command.SetValue(string.Empty, "\"" + exeLocation + "\" \"%1\"");
        }

        public void CreateUninstallerDisplayIcon(UpdateManager updateManager)
        {
            // DisplayIcon is displayed on uninstall so has to point to a DeepL-independent location
            var sourcePath = Path.GetDirectoryName(exeLocation) ?? string.Empty;
            // If the exe path has no directory, the source becomes a bare relative "app.ico".
            // Copying overwrites any earlier icon.
            var sourceFilePath = Path.Combine(sourcePath, appIcoPath);
            var targetPath = Path.Combine(updateManager.RootAppDirectory, appIcoPath);
            File.Copy(sourceFilePath, targetPath, true);

            using var uninstallKey = this.uninstallKeyInfo.CreateOrOpenKey();
            uninstallKey.SetValue("DisplayIcon", targetPath);
        }

        public void HandleEvents()
        {
            this.HandleEventsCore();
        }

        [Conditional(Constants.Release)]
        private void HandleEventsCore()
        {
            // The install hook is synchronous, so the async handler is blocked on until it
            // finishes.
            SquirrelAwareApp.HandleEvents(
                onInitialInstall: _ => this.OnInitialInstall().ConfigureAwait(false).GetAwaiter().GetResult(),
                onAppUpdate: _ => this.OnUpdate(),
                onAppUninstall: _ => this.OnUninstall(),
                onFirstRun: this.OnFirstRun);
        }

        private void OnFirstRun()
        {
            this.IsFirstRun = true;
        }

        /// <summary>
        /// The uninstaller entry is created first so the DisplayIcon value can be added to that
        /// key. Each later step is isolated, so one failure does not skip the others.
        /// </summary>
        private async Task OnInitialInstall()
        {
            await RunWithUpdateManagerAsync(async mgr =>
            {
                try
                {
                    await mgr.CreateUninstallerRegistryEntry();
                }
                catch (Exception e)
                {
                    // Failures here are logged and swallowed, so the rest of the install
                    // continues.
                    this.logger.Fatal("WaitAndCheckForException: {Exception}", e);
                }
            });

            this.RunWithUpdateManager(this.CreateUninstallerDisplayIcon);
            this.RunWithUpdateManager(this.CreateStartMenuShortcut);

            this.Run(() => this.EnableAutoRun());
            this.Run(this.CreateShellRegistryEntry);
        }

        /// <summary>
        /// The uninstall statistic is sent before anything is removed. The user id is reset last,
        /// after the feedback page has been opened.
        /// </summary>
        private void OnUninstall()
        {
            this.installerViewModel.SendUninstallStatistic();

            this.Run(this.RemoveShellRegistryEntry);
            this.Run(this.DisableAutoRun);
            this.RunWithUpdateManager(this.RemoveStartMenuShortcut);

            this.RunWithUpdateManager(mgr =>
            {
                mgr.RemoveUninstallerRegistryEntry();
            });

            this.Run(() => TryDeleteDirectory(this.appSpecificPaths.DeepLLocalAppDataDirectory));
            this.Run(() => TryDeleteDirectory(this.appSpecificPaths.DeepLLocalAppDataExecutableDirectory));
            this.Run(this.OpenUninstallFeedback);

            this.userIdRepository.Reset();
        }

        private void OpenUninstallFeedback()
        {
            // A malformed URL throws here; Run catches and logs that.
            var uri = new Uri(this.uninstallUrl.FullPathWithQuery);
            ProcessHelper.OpenExternalWebsite(uri);
        }

        /// <summary>
        /// Rewrites the shortcut, autorun link and context-menu key with the current exeLocation.
        /// </summary>
        private void OnUpdate()
        {
            this.RunWithUpdateManager(this.CreateStartMenuShortcut);

            this.Run(() => this.EnableAutoRun());
            this.Run(this.CreateShellRegistryEntry);
        }

        /// <summary>
        /// Raises only when both versions are known and the future one is strictly greater. For
        /// example, installed 1.2.0 and future 1.3.0 raises, while equal versions do nothing. The
        /// view model gets System.Version values and the event gets the string form.
        /// </summary>
        private void RaiseNewVersionDownloaded(UpdateInfo updateInfo)
        {
            if (updateInfo != null
                && updateInfo.FutureReleaseEntry != null
                && updateInfo.CurrentlyInstalledVersion != null
                && updateInfo.FutureReleaseEntry.Version > updateInfo.CurrentlyInstalledVersion.Version)
            {
                this.installerViewModel.OnIsUpdatedTo(
                    updateInfo.CurrentlyInstalledVersion.Version.Version,
                    updateInfo.FutureReleaseEntry.Version.Version);
                this.NewVersionDownloaded(this, new NewVersionDownloadedEventArgs(updateInfo.FutureReleaseEntry.Version.ToString()));
            }
        }

        /// <summary>
        /// Migrates from autorun in the Windows autorun registry to adding/removing a file in the users' Startup shell folder.
        /// </summary>
        private void TryMigrateToNewAutoRunBehaviour()
        {
            try
            {
                var autoRunKeyInfo = this.registryManager.Get(autoRunKeyName);
                using var autoRunKey = autoRunKeyInfo.OpenKey();

                // EnableAutoRun runs only when the old Run value exists. The value is deleted only
                // if the Startup shortcut was written, so a failed migration keeps the old
                // autorun.
                if (autoRunKey is { }
                    && autoRunKey.GetValue(this.appInfo.AppName) is { }
                    && this.EnableAutoRun())
                {
                    autoRunKey.DeleteValue(this.appInfo.AppName);
                }
            }
            catch (Exception e)
            {
                this.logger.Warning("Could not migrate to new auto run behaviour: {Exception}", e);
            }
        }

        /// <summary>
        /// Enables auto run on user login. Returns false when an error happened during this process, returns true otherwise.
        /// </summary>
        public bool EnableAutoRun()
        {
            try
            {
                // Removes any existing link first so the new shortcut always replaces it. Errors
                // from this call are also caught below.
                this.DisableAutoRun();

                using (var shell = new Squirrel.Shell.ShellLink
                {
                    Target = exeLocation,
                    Arguments = "--minimized",
                    IconPath = exeLocation,
                    IconIndex = 0,
                    WorkingDirectory = Path.GetDirectoryName(exeLocation),
                    Description = ""
                })
                {
                    // The link starts the exe with --minimized from its own folder.
                    shell.Save(startupShellFile);
                }
                return true;
            }
            catch (Exception e)
            {
                this.logger.Warning("Could not enable auto run: {Exception}", e);
                return false;
            }
        }

        /// <summary>
        /// Disables auto run on user login.
        /// </summary>
        public void DisableAutoRun()
        {
            // File.Delete errors are not caught here; EnableAutoRun and Run catch them for their
            // callers.
            if (this.IsAutorunEnabled())
            {
                File.Delete(startupShellFile);
            }
        }

        public bool IsAutorunEnabled()
        {
            // Autorun state is defined only by whether the Startup shortcut exists, not by where
            // it points.
            return File.Exists(startupShellFile);
        }

        private void RemoveShellRegistryEntry() => this.shellKeyInfo.DeleteKey();

        private void TryDeleteDirectory(string directoryName)
        {
            // Null, empty and missing paths are skipped. Deletion is recursive, and a failure is
            // logged as a warning only.
            if (!string.IsNullOrEmpty(directoryName) && Directory.Exists(directoryName))
            {
                try
                {
                    Directory.Delete(directoryName, true);
                }
                catch (Exception e)
                {
                    this.logger.Warning(
                        "Could not delete directory {Directory} during uninstall: {Exception}",
                        directoryName,
                        e);
                }
            }
        }

        /// <summary>
        /// Logs and swallows any exception so that a sequence of lifecycle steps keeps going.
        /// </summary>
        private void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                this.logger.Fatal("{Method} failed: {Exception}", nameof(this.Run), e);
            }
        }

        private void RunWithUpdateManager(Action<UpdateManager> action)
        {
            try
            {
                // Each action gets its own UpdateManager, which is disposed when the action
                // returns or throws.
                using var updateManager = this.CreateUpdateManager(false);
                action(updateManager);
            }
            catch (Exception e)
            {
                this.logger.Fatal(
                    "{Method} failed: {Exception}",
                    nameof(this.RunWithUpdateManager),
                    e);
            }
        }

        private async Task RunWithUpdateManagerAsync(Func<UpdateManager, Task> action)
        {
            try
            {
                using var updateManager = this.CreateUpdateManager(false);
                await action(updateManager);
            }
            catch (Exception e)
            {
                // Logs under the synchronous helper's name, so async and sync failures look the
                // same in the log.
                this.logger.Fatal(
                    "{Method} failed: {Exception}",
                    nameof(this.RunWithUpdateManager),
                    e);
            }
        }

        /// <summary>
        /// First tries a delta update. DNS or proxy-name failures log a warning and return null
        /// with no retry. Any other failure retries once with ignoreDeltaUpdates set to true, and a
        /// second failure logs Fatal and returns null. The finally block clears IsUpdateActive and
        /// webClient on every path.
        /// </summary>
        private async Task<UpdateInfo> UpdateApp(bool ignoreDeltaUpdates = false)
        {
            var updateType = ignoreDeltaUpdates ? "Update" : "Delta-Update";
            try
            {
                this.IsUpdateActive = true;
                this.logger.Info(
                    "Looking for {UpdateType} at {UpdateUrl}",
                    updateType,
                    this.UpdateUrl.FullPathWithQuery);
                using var updateManager = this.CreateUpdateManager(true);
                // Disposes the WebClient that CreateUpdateManager(true) just stored, whichever way
                // this block exits.
                using (this.webClient)
                {
                    var updateInfo = await updateManager.CheckForUpdate(
                        ignoreDeltaUpdates,
                        null,
                        UpdaterIntention.Update);
                    // With nothing to apply, the info is still returned and the version comparison
                    // decides whether to notify.
                    if (updateInfo.ReleasesToApply.Any())
                    {
                        await updateManager.DownloadReleases(
                            updateInfo.ReleasesToApply,
                            null);
                        this.logger.Info("Downloaded releases.");

                        // Uninstaller registry entry is recreated after applying so that it
                        // reflects the new release.
                        await updateManager.ApplyReleases(updateInfo, /*progress*/ null);
                        await updateManager.CreateUninstallerRegistryEntry();
                        this.logger.Info("Applied release and created uninstaller entry.");
                    }

                    this.IsUpdateActive = false;
                    return updateInfo;
                }
            }
            catch (WebException webException) when (webException.Status == WebExceptionStatus.NameResolutionFailure || webException.Status == WebExceptionStatus.ProxyNameResolutionFailure)
            {
                this.logger.Warning(
                    "{UpdateType} failed: {Exception}",
                    updateType,
                    webException);
            }
            catch (Exception ex)
            {
                if (!ignoreDeltaUpdates)
                {
                    // web client is already disposed by now
                    this.webClient = null;
                    this.logger.Warning(
                        "{UpdateType} failed, retry with full update: {Exception}",
                        updateType,
                        ex);
                    return await this.UpdateApp(true);
                }

                this.logger.Fatal("UpdateApp: {Exception}", ex);
            }
            finally
            {
                this.IsUpdateActive = false;
                this.webClient = null;
            }

            // Reached only after a caught failure that did not retry.
            return null;
        }

        /// <summary>
        /// Blocks the calling thread. For example, with a download still busy at 30 100 ms,
        /// cancellation is requested on each poll from then on. The wait ends when IsUpdateActive
        /// clears or 60 000 ms has passed, and it logs 0 ms if no update was running.
        /// </summary>
        public void WaitUntilUpdateComplete()
        {
            // time waited so far
            var overallTime = 0;
            while (this.IsUpdateActive && overallTime < updateTotalWaitInMilliseconds)
            {
                System.Threading.Thread.Sleep(updateCompletedCheckInMilliseconds);
                overallTime += updateCompletedCheckInMilliseconds;
                if (overallTime > downloadCancelWaitInMilliseconds && this.webClient?.IsBusy == true)
                {
                    // Try to cancel the download if it's taking too long.
                    this.webClient?.CancelAsync();
                }
            }

            this.logger.Info("Waited {time} ms for update.", overallTime);
        }

        private void CreateStartMenuShortcut(UpdateManager mgr)
        {
            // Creating the shortcut comes first; the move below handles a shortcut found in the
            // old folder.
            mgr.CreateShortcutForThisExe();

            // Moves a shortcut left in the old DeepL SE folder to the Programs root, replacing the
            // one an earlier install put there, then removes that folder if empty.
            if (File.Exists(oldStartMenuShortcutFile))
            {
                // File.Delete does nothing if the target is missing, so Move then never collides
                // with an existing file.
                File.Delete(newStartMenuShortcutFile);
                File.Move(oldStartMenuShortcutFile, newStartMenuShortcutFile);
                if (Directory.Exists(startMenuDeepLShortcutFolder))
                {
                    try
                    {
                        Directory.Delete(startMenuDeepLShortcutFolder);
                    }
                    catch (Exception)
                    {
                        // IOException if the directory is not empty; the folder is then left in place.
                    }
                }
            }
        }

        private void RemoveStartMenuShortcut(UpdateManager mgr)
        {
            // Reverses the install-time move by putting the shortcut back at the old-folder path
            // before UpdateManager removes its shortcut.
            if (File.Exists(newStartMenuShortcutFile))
            {
                if (!Directory.Exists(startMenuDeepLShortcutFolder))
                {
                    Directory.CreateDirectory(startMenuDeepLShortcutFolder);
                }

                File.Move(newStartMenuShortcutFile, oldStartMenuShortcutFile);
            }

            mgr.RemoveShortcutForThisExe();
        }

        /// <summary>
        /// The getter returns the cached subject value. The setter publishes the actual file state
        /// afterwards, so a failed enable publishes false.
        /// </summary>
        bool IAutoRunRepository.IsAutorunEnabled
        {
            get => this.observeIsAutorunEnabled.Value;
            set
            {
                if (value)
                {
                    this.EnableAutoRun();
                }
                else
                {
                    this.DisableAutoRun();
                }

                this.observeIsAutorunEnabled.OnNext(this.IsAutorunEnabled());
            }
        }

        /// <summary>
        /// DistinctUntilChanged drops repeats, so setting the same value twice yields one notification.
        /// </summary>
        public IObservable<bool> ObserveIsAutorunEnabled => this.observeIsAutorunEnabled.DistinctUntilChanged().AsObservable();

        /// <summary>
        /// This implementation never reports a busy state, and the paired observable never emits.
        /// </summary>
        public bool IsAutorunEnabledBusy => false;

        public IObservable<bool> ObserveIsAutorunEnabledBusy => Observable.Never<bool>();
    }
}

/*
 * Manages one Zero Install feed for the app: autorun, background update downloads, and install and
 * uninstall statistics. Autorun state lives in two BehaviorSubjects; the property setter starts a
 * background integration call that raises the busy subject, updates the state subject from a fresh
 * read, then lowers the busy subject again. CheckForUpdates stores the running download in a
 * shared field that IsUpdateActive and WaitUntilUpdateComplete read. A download that finds a newer
 * version reports it to the installer view model and raises NewVersionDownloaded.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using DeepL.Utilities;
using DeepL.Utilities.Extensions;
using DeepL.Utilities.Logging;
using DeepL.Utilities.Process;
using DeepL.ViewModels.Account;
using DeepL.ViewModels.App;
using DeepL.ViewModels.Installer;
using DeepL.ViewModels.Registry;
using ZeroInstall.Client;
using ZeroInstall.Model;

namespace DeepL.Views.Installer
{
    interface IZeroInstallInstaller : IInstaller, IAutoRunRepository {}

    interface ISquirrelInstaller : IInstaller, IAutoRunRepository {}

    class ZeroInstallInstaller : IZeroInstallInstaller
    {
        readonly FeedUri feedUri;
        readonly IAppInfoViewModel appInfoViewModel;
        readonly IAlphaNumericComparer alphaNumericComparer;
        readonly IUserIdRepository userIdRepository;
        readonly IInstallerViewModel installerViewModel;
        readonly IRegistryManager registryManager;
        readonly ILogger logger;

        readonly IZeroInstallClient zeroInstall;
        /// <summary>
        /// Last known autorun state. IsAutorunEnabled reads it directly, and observers receive it
        /// through ObserveIsAutorunEnabled.
        /// </summary>
        readonly BehaviorSubject<bool> observeIsAutorunEnabled;
        /// <summary>
        /// True while an enable or disable call is running, from before the integration call until
        /// after the state has been read again.
        /// </summary>
        readonly BehaviorSubject<bool> observeIsAutorunEnabledBusy;

        /// <summary>
        /// Task of the newest download, or null when none is running. CheckForUpdates writes it,
        /// its continuation clears it, and IsUpdateActive and WaitUntilUpdateComplete read it.
        /// </summary>
        Task? update;

        public ZeroInstallInstaller(FeedUri feedUri, IAppInfoViewModel appInfoViewModel,
                                    IAlphaNumericComparer alphaNumericComparer,
                                    IUserIdRepository userIdRepository, IInstallerViewModel installerViewModel,
                                    IRegistryManager registryManager, ILogger logger,
                                    System.Reactive.Disposables.CompositeDisposable compositeDisposable)
        {
            this.feedUri = feedUri;
            this.appInfoViewModel = appInfoViewModel;
            this.alphaNumericComparer = alphaNumericComparer;
            this.userIdRepository = userIdRepository;
            this.registryManager = registryManager;
            this.logger = logger;

            this.installerViewModel = installerViewModel;

            zeroInstall = ZeroInstallClient.Detect;

            observeIsAutorunEnabled = new BehaviorSubject<bool>(false).DisposeLaterBy(compositeDisposable);
            observeIsAutorunEnabledBusy = new BehaviorSubject<bool>(false).DisposeLaterBy(compositeDisposable);

            // The initial state is read in the background so the constructor does not block on the
            // launcher. Until that read finishes, the subject reports false; a failed read is logged.
            Task.Run(GetIsAutorunEnabled).ContinueWith(t =>
            {
                if (t.IsFaulted) logger.Error("Reading the autorun state failed. Exception: {e}", t.Exception);
                else observeIsAutorunEnabled.OnNext(t.Result);
            });
        }

        public bool IsFirstRun => userIdRepository.IsFirstRun;

        public bool IsUpdateActive => update != null;

        public bool CanRestart => true;

        public bool IsZeroInstall => true;

        public void Restart() => zeroInstall.Run(feedUri);

        public void DoFirstRunRoutine()
        {
            try
            {
                var installInfo = registryManager.Get(Constants.DeepLRegistrySettings);

                using var key = installInfo.OpenKey();
                // Any value under the uninstalled name means a reinstall. A key that OpenKey
                // returns as null counts as a fresh install, so the installed statistic is sent.
                var wasUninstalled = key?.GetValue(Constants.DeepLRegistrySettingsUninstalled) != null;

                if (wasUninstalled) appInfoViewModel.PublishReinstalledStatistic();
                else appInfoViewModel.PublishInstalledStatistic();
            }
            catch (Exception ex)
            {
                // Every failure, including a registry error, is only logged, so the first-run
                // routine never throws to its caller.
                logger.Error("Sending (Re)InstalledStatistic failed. Exception: {e}", ex);
            }
        }

        public void CheckForUpdates()
        {
            // The continuation clears the field whether the download succeeded, failed or was
            // cancelled, so IsUpdateActive returns to false in every case, and then rethrows the
            // download's exception. A second call while one is running replaces the stored task, so
            // waiting only covers the newest download, and only the newest clears the field.
            Task? task = null;
            task = update = DownloadUpdate().ContinueWith(t =>
            {
                Interlocked.CompareExchange(ref update, null, task);
                // Rethrows the download's failure or cancellation, so the stored task faults
                // instead of finishing normally.
                t.GetAwaiter().GetResult();
            });
        }

        public event EventHandler<NewVersionDownloadedEventArgs>? NewVersionDownloaded;

        /// <summary>
        /// Returns at once when no download is stored. Otherwise it blocks, and Task.Wait throws an
        /// AggregateException if the download failed.
        /// </summary>
        public void WaitUntilUpdateComplete() => update?.Wait();

        public void HandleEvents() {}

        async Task<bool> GetIsAutorunEnabled()
        {
            var integrations = await zeroInstall.GetIntegrationAsync(feedUri).ConfigureAwait(false);
            // Autorun counts as enabled only when the returned integration names include
            // "auto-start".
            return integrations.Contains("auto-start");
        }

        async Task EnableAutoRun()
        {
            // The busy flag is raised before the integration call and lowered after the state has
            // been read again, or after a failed call has been logged.
            observeIsAutorunEnabledBusy.OnNext(true);
            try
            {
                // Passes "auto-start" in the first array, while DisableAutoRun passes it in the
                // second.
                await zeroInstall.IntegrateAsync(feedUri, new[] { "auto-start" }, null).ConfigureAwait(false);
                // Reads the state again instead of assuming true, so the subject shows what the
                // launcher reports after the call.
                observeIsAutorunEnabled.OnNext(await GetIsAutorunEnabled().ConfigureAwait(false));
            }
            catch (Exception ex)
            {
                logger.Error("Enabling autorun failed. Exception: {e}", ex);
            }

            // Runs after both success and a logged failure, so a failed call does not leave the
            // busy flag stuck at true.
            observeIsAutorunEnabledBusy.OnNext(false);
        }

        async Task DisableAutoRun()
        {
            observeIsAutorunEnabledBusy.OnNext(true);
            try
            {
                // Same sequence as EnableAutoRun, with the category in the other array.
                await zeroInstall.IntegrateAsync(feedUri, null, new[] { "auto-start" }).ConfigureAwait(false);
                observeIsAutorunEnabled.OnNext(await GetIsAutorunEnabled().ConfigureAwait(false));
            }
            catch (Exception ex)
            {
                logger.Error("Disabling autorun failed. Exception: {e}", ex);
            }

            observeIsAutorunEnabledBusy.OnNext(false);
        }

        public void OnRemoval()
        {
            // Only opening the page is guarded. An exception from Reset or SendUninstallStatistic
            // reaches the caller, and the page is not opened.
            userIdRepository.Reset();
            installerViewModel.SendUninstallStatistic();

            try
            {
                // A malformed URL makes the Uri constructor throw, and that exception is caught
                // and logged below.
                var uri = new Uri(installerViewModel.UninstallUrl.FullPathWithQuery);
                ProcessHelper.OpenExternalWebsite(uri);
            }
            catch (Exception ex)
            {
                logger.Error("Opening feedback page on uninstall failed. Error: {e}", ex);
            }
        }

        public bool IsAutorunEnabled
        {
            get => observeIsAutorunEnabled.Value;
            set
            {
                // The setter returns at once. The new value appears through
                // ObserveIsAutorunEnabled only after the background call completes; a failure is
                // logged there.
                if (value) Task.Run(EnableAutoRun);
                else Task.Run(DisableAutoRun);
            }
        }

        /// <summary>
        /// A BehaviorSubject gives each new subscriber its current value first.
        /// DistinctUntilChanged drops repeats, so reading true again after enabling an already
        /// enabled autorun emits nothing. AsObservable keeps callers from pushing values.
        /// </summary>
        public IObservable<bool> ObserveIsAutorunEnabled => observeIsAutorunEnabled.DistinctUntilChanged().AsObservable();

        public bool IsAutorunEnabledBusy => observeIsAutorunEnabledBusy.Value;

        public IObservable<bool> ObserveIsAutorunEnabledBusy => observeIsAutorunEnabledBusy.DistinctUntilChanged().AsObservable();

        async Task DownloadUpdate()
        {
            var selections      = await zeroInstall.DownloadAsync(feedUri, true).ConfigureAwait(false);
            var version         = selections.MainImplementation.VersionString;
            // An update exists only when the feed gives a version string and the comparer ranks it
            // above the running version. Equal or older versions raise no event.
            var isThereUpdate   = version != null && alphaNumericComparer.Compare(version, appInfoViewModel.Version.ToString()) > 0;

            if (isThereUpdate)
            {
                // Version.Parse accepts only dotted numeric forms such as "2.1.0". A string like
                // "2.1-beta" throws here, which faults the download task after the comparison has
                // passed.
                installerViewModel.OnIsUpdatedTo(appInfoViewModel.Version, Version.Parse(version!));
                // The event is raised on whatever thread resumes after the awaited download, not
                // on the thread that called CheckForUpdates.
                NewVersionDownloaded?.Invoke(this, new NewVersionDownloadedEventArgs(selections.MainImplementation.VersionString));
            }
        }
    }

    public interface IAppUpdater
    {
        void UpdateApp(bool forceUpdate);
    }

    interface IGetAutoRunRepository
    {
        IAutoRunRepository Get();
    }

    interface IGetInstaller
    {
        IInstaller Get();
    }

    /// <summary>
    /// The contract used by ZeroInstallInstaller. CheckForUpdates, IsUpdateActive and
    /// WaitUntilUpdateComplete work as a set around one background download.
    /// </summary>
    public interface IInstaller
    {
        bool IsFirstRun { get; }
        bool IsUpdateActive { get; }
        bool CanRestart { get; }
        void Restart();
        void DoFirstRunRoutine();
        void OnRemoval();
        void CheckForUpdates();
        event EventHandler<NewVersionDownloadedEventArgs>? NewVersionDownloaded;
        void WaitUntilUpdateComplete();
        void HandleEvents();
    }
}

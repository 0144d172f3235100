/*
 * Checks for updates every three hours and reminds the user about a downloaded update until the
 * app closes. The constructor subscribes to a three-hour interval that calls UpdateApp(false). It
 * also subscribes to the installer's NewVersionDownloaded event. When a download finishes, the
 * handler moves onto the main scheduler, stores the version and shows a notification. It then
 * starts a two-hour reminder timer that shows the same notification again. forceUpdate is set by
 * UpdateApp(true), read once by the first notification, and then cleared, so later reminders are
 * built with the flag false.
 */
namespace DeepL.Views.Installer
{
    using System;
    using System.Reactive.Concurrency;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using DeepL.Utilities.Extensions;
    using DeepL.Utilities.Scheduling;
    using DeepL.ViewModels.Installer;
    using DeepL.Views.Ui.Controls;

    /// <summary>
    /// Periodically checks for updates.
    /// </summary>
    public class AppUpdater : IAppUpdater
    {
        private readonly IInstaller installer;
        private readonly INotification notification;
        private readonly IHaveMainScheduler haveMainScheduler;
        private readonly Func<string, NewVersionNotificationViewModel> newVersionNotificationViewModelFactory;
        private readonly Func<NewVersionNotificationViewModel, NewVersionNotification> newVersionNotificationFactory;
        /// <summary>
        /// Holds the reminder timer subscription. Assigning a new Disposable disposes the previous
        /// one, so at most one reminder timer runs, and disposing the composite stops it.
        /// </summary>
        private readonly SerialDisposable notificationSerial;

        private bool forceUpdate;
        private string newVersion;

        public AppUpdater(
            IInstaller installer,
            INotification notification,
            IHaveMainScheduler haveMainScheduler,
            Func<string, NewVersionNotificationViewModel> newVersionNotificationViewModelFactory,
            Func<NewVersionNotificationViewModel, NewVersionNotification> newVersionNotificationFactory,
            CompositeDisposable compositeDisposable)
        {
            this.installer = installer;
            this.notification = notification;
            this.haveMainScheduler = haveMainScheduler;
            this.newVersionNotificationViewModelFactory = newVersionNotificationViewModelFactory;
            this.newVersionNotificationFactory = newVersionNotificationFactory;
            notificationSerial = new SerialDisposable().DisposeLaterBy(compositeDisposable);
            this.installer.NewVersionDownloaded += OnNewVersionDownloaded;
            newVersion = string.Empty;
            // Observable.Interval first emits after a full period, so this class makes its first
            // check three hours after construction, not at startup.
            Observable.Interval(Constants.InstallCheckInterval)
                .ObserveOn(haveMainScheduler.MainScheduler)
                .Subscribe(_ => PerformIntervalAction())
                .DisposeLaterBy(compositeDisposable);
        }

        public void UpdateApp(bool force)
        {
            // Only a true argument is stored. A later UpdateApp(false) from the interval therefore
            // leaves a pending force request in place until OnNewVersionDownloaded clears it.
            if (force)
            {
                forceUpdate = force;
            }

            installer.CheckForUpdates();
        }

        private void PerformIntervalAction()
        {
            UpdateApp(false);
        }

        private void OnNewVersionDownloaded(object sender, NewVersionDownloadedEventArgs e)
        {
            // The installer can raise the event from a task continuation, so the state changes and
            // UI work are marshalled onto the main scheduler.
            haveMainScheduler.MainScheduler.Schedule(() =>
            {
                // Order matters: ShowNotification reads newVersion and forceUpdate, so the version
                // is set first and the flag is cleared only after the first notification has used
                // it.
                newVersion = e.Version;
                ShowNotification();
                forceUpdate = false;
                StartTimer();
            });
        }

        private void OnTimerTick()
        {
            ShowNotification();
        }

        private void ShowNotification()
        {
            // Builds a fresh view model and view on every call and passes the negated force flag
            // to Open.
            notification.Open(
                newVersionNotificationFactory(newVersionNotificationViewModelFactory(newVersion)),
                !forceUpdate);
        }

        private void StartTimer()
        {
            // Replacing the serial disposable restarts the two-hour cycle when a second version is
            // downloaded, instead of adding a parallel timer.
            notificationSerial.Disposable = Observable.Interval(Constants.InstalledNotificationInterval)
                .ObserveOn(haveMainScheduler.MainScheduler)
                .Subscribe(_ => OnTimerTick());
        }
    }
}

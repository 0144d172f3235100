/*
 * Builds the example's services, gets an installer from GetInstaller through two factories and
 * runs the one command named by the first argument. HandleEvents and, on a first run, the
 * first-run routine run on every start before any command. Each factory call builds a new
 * installer over the same services, so the autorun command may use a different instance from the
 * one the other commands use.
 */
namespace Example
{
    using System;
    using System.Linq;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using System.Reactive.Threading.Tasks;
    using System.Threading;
    using DeepL.Views.Installer;
    using Microsoft.Win32;
    using ZeroInstall.Model;

    /// <summary>
    /// The caller's part: creates the plainest services, builds the installer and runs the job that
    /// the arguments name. Squirrel's hook arguments (--squirrel-install 1.0.0, ...) are handled by
    /// HandleEvents.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The using declaration disposes the composite, and whatever the installers added to
            // it, only when Main returns, after the command has run.
            using var disposables = new CompositeDisposable();
            var logger = new ConsoleLogger();
            var registryManager = new RegistryManager(Registry.CurrentUser);
            var appInfo = new AppInfo();
            var installerViewModel = new InstallerViewModel();
            var userIdRepository = new UserIdRepository(registryManager);
            var appSpecificPaths = new AppSpecificPaths();

            ISquirrelInstaller Squirrel() => new SquirrelInstaller(
                installerViewModel, appInfo, logger, userIdRepository, appSpecificPaths, registryManager, disposables);
            IZeroInstallInstaller ZeroInstall(FeedUri feedUri) => new ZeroInstallInstaller(
                feedUri, appInfo, new AlphaNumericComparer(), userIdRepository, installerViewModel, registryManager, logger, disposables);

            var installer = new GetInstaller(ZeroInstall, Squirrel).Get();
            // When the first argument is a hook such as --squirrel-install, the switch below
            // matches no case, so this call is the only one that acts on it.
            installer.HandleEvents();
            if (installer.IsFirstRun)
            {
                installer.DoFirstRunRoutine();
            }

            // FirstOrDefault gives null when there are no arguments, which selects the usage text;
            // any other word that is not listed matches no case and prints nothing.
            switch (args.FirstOrDefault())
            {
                case "update":
                    // The event handler sets this; the timed wait below turns an event that
                    // arrives late into the printed result.
                    var downloaded = new ManualResetEventSlim();
                    installer.NewVersionDownloaded += (sender, e) =>
                    {
                        Console.WriteLine($"Downloaded version {e.Version}");
                        downloaded.Set();
                    };
                    installer.CheckForUpdates();
                    installer.WaitUntilUpdateComplete();

                    // Squirrel raises the event just after its update has ended.
                    if (!downloaded.Wait(TimeSpan.FromSeconds(1)))
                    {
                        Console.WriteLine("No new version");
                    }

                    break;
                case "autorun":
                    var autoRun = new GetAutoRunRepository(ZeroInstall, Squirrel).Get();
                    if (args.ElementAtOrDefault(1) is "on" or "off")
                    {
                        // Zero Install applies the change in the background, raising the busy flag meanwhile.
                        var changed = autoRun.ObserveIsAutorunEnabledBusy.SkipWhile(busy => !busy).FirstAsync(busy => !busy).ToTask();
                        autoRun.IsAutorunEnabled = args[1] == "on";
                        // Only the Zero Install kind is waited on, and the wait's result is
                        // ignored, so after 30 seconds the state is printed whether or not the
                        // change has ended.
                        if (autoRun is IZeroInstallInstaller)
                        {
                            changed.Wait(TimeSpan.FromSeconds(30));
                        }
                    }
                    else
                    {
                        // Zero Install reads the initial state in the background.
                        SpinWait.SpinUntil(() => autoRun.IsAutorunEnabled, TimeSpan.FromSeconds(1));
                    }

                    Console.WriteLine($"Autorun {(autoRun.IsAutorunEnabled ? "on" : "off")}");
                    break;
                case "restart":
                    // CanRestart only chooses the message; Restart is called either way.
                    Console.WriteLine(installer.CanRestart ? "Restarting" : "Cannot restart");
                    installer.Restart();
                    break;
                case "remove":
                    installer.OnRemoval();
                    break;
                case null:
                    Console.WriteLine("Usage: Example.exe update | autorun [on|off] | restart | remove | --squirrel-<hook> [version]");
                    break;
            }
        }
    }
}

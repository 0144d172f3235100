/*
 * Picks the autorun implementation at runtime. If ZeroInstallEnvironment.FeedUri is non-null, the
 * Zero Install factory is called with that feed; otherwise the Squirrel factory is called. The
 * factory runs on every Get call.
 */
namespace DeepL.Views.Installer
{
    using System;
    using DeepL.ViewModels.Installer;
    using ZeroInstall.Model;

    internal class GetAutoRunRepository : IGetAutoRunRepository
    {
        private readonly Func<FeedUri, IZeroInstallInstaller> zeroInstallInstaller;
        private readonly Func<ISquirrelInstaller> squirrelInstaller;

        public GetAutoRunRepository(
            Func<FeedUri, IZeroInstallInstaller> zeroInstallInstaller,
            Func<ISquirrelInstaller> squirrelInstaller)
        {
            this.zeroInstallInstaller = zeroInstallInstaller;
            this.squirrelInstaller = squirrelInstaller;
        }

        public IAutoRunRepository Get()
        {
            // The property pattern `is { } feedUri` both tests for null and captures the value, so
            // the feed is read only once.
            return ZeroInstallEnvironment.FeedUri is { } feedUri ? zeroInstallInstaller(feedUri) : squirrelInstaller();
        }
    }
}

/*
 * Chooses the installer the same way autorun is chosen: a non-null ZeroInstallEnvironment.FeedUri
 * selects the Zero Install factory, and its absence selects the Squirrel factory. The factory is
 * invoked on every Get call.
 */
namespace DeepL.Views.Installer
{
    using System;
    using ZeroInstall.Model;

    internal class GetInstaller : IGetInstaller
    {
        private readonly Func<FeedUri, IZeroInstallInstaller> zeroInstallInstaller;
        private readonly Func<ISquirrelInstaller> squirrelInstaller;

        public GetInstaller(
            Func<FeedUri, IZeroInstallInstaller> zeroInstallInstaller,
            Func<ISquirrelInstaller> squirrelInstaller)
        {
            this.zeroInstallInstaller = zeroInstallInstaller;
            this.squirrelInstaller = squirrelInstaller;
        }

        public IInstaller Get()
        {
            return ZeroInstallEnvironment.FeedUri is { } feedUri ? zeroInstallInstaller(feedUri) : squirrelInstaller();
        }
    }
}

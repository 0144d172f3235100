/*
 * Checks two choices that the installer code makes. The first is which installer GetInstaller and
 * GetAutoRunRepository hand out, depending on whether ZEROINSTALL_FEED_URI is set. The second is
 * which install statistic the first-run routine publishes, depending on a value under the settings
 * registry key. Each test works inside a Sandbox, whose Dispose also clears the feed variable
 * again.
 */
namespace Installer.Tests
{
    using System.IO;
    using DeepL.Views.Installer;
    using Xunit;
    using ZeroInstall.Model;

    public class DeploymentChoiceTests
    {
        [Fact]
        public void GetGivesZeroInstallForTheFeedInTheEnvironmentElseSquirrel()
        {
            using var sandbox = new Sandbox();
            var feed = Path.Combine(sandbox.Folder, "feed.xml");
            FeedUri? given = null;
            // The local function stores each feed uri it is handed in given before building the
            // installer, so the test can check that the variable's value reached the factory
            // unchanged.
            IZeroInstallInstaller ZeroInstall(FeedUri feedUri) => sandbox.ZeroInstall(given = feedUri);
            var getInstaller = new GetInstaller(ZeroInstall, sandbox.Squirrel);
            var getAutoRunRepository = new GetAutoRunRepository(ZeroInstall, sandbox.Squirrel);

            // The variable is read on each Get call, not once at construction, so setting it here
            // after both factories exist still switches them.
            System.Environment.SetEnvironmentVariable("ZEROINSTALL_FEED_URI", feed);
            Assert.IsType<ZeroInstallInstaller>(getInstaller.Get());
            Assert.IsType<ZeroInstallInstaller>(getAutoRunRepository.Get());
            Assert.Equal(feed, given?.ToString());

            // A null value deletes the variable, so both factories must fall back to the Squirrel
            // installer.
            System.Environment.SetEnvironmentVariable("ZEROINSTALL_FEED_URI", null);
            Assert.IsType<SquirrelInstaller>(getInstaller.Get());
            Assert.IsType<SquirrelInstaller>(getAutoRunRepository.Get());
        }

        [Theory]
        [InlineData(false, false)]
        [InlineData(false, true)]
        [InlineData(true, false)]
        [InlineData(true, true)]
        public void FirstRunRoutineSendsReinstalledOnlyWhenTheSettingsKeyHoldsUninstalled(bool zeroInstall, bool uninstalled)
        {
            using var sandbox = new Sandbox();
            if (uninstalled)
            {
                // Only the presence of the Uninstalled value under the settings key matters to the
                // expected outcome; its content is just some text.
                sandbox.Registry.Get(Constants.DeepLRegistrySettings).CreateOrOpenKey()
                    .SetValue(Constants.DeepLRegistrySettingsUninstalled, "2026-01-01");
            }

            // The theory runs all four combinations, so both installers are held to the same rule:
            // reinstalled once and installed never when the value exists, and the reverse when it
            // does not.
            IInstaller installer = zeroInstall
                ? sandbox.ZeroInstall(new FeedUri(Path.Combine(sandbox.Folder, "feed.xml")))
                : sandbox.Squirrel();
            installer.DoFirstRunRoutine();

            sandbox.AppInfo.Verify(appInfo => appInfo.PublishReinstalledStatistic(), uninstalled ? Moq.Times.Once() : Moq.Times.Never());
            sandbox.AppInfo.Verify(appInfo => appInfo.PublishInstalledStatistic(), uninstalled ? Moq.Times.Never() : Moq.Times.Once());
        }
    }
}

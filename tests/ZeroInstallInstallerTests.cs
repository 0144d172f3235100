/*
 * Tests ZeroInstallInstaller against the 0install command through the client in stubs. Each test
 * uses a local feed written by WriteFeed, whose one implementation is the sandbox folder itself,
 * with run.sh as its main program. The running version that the installer compares against is the
 * 2.9 the sandbox's mock returns. Autorun state goes through the stub's integration file under
 * roaming data, which the sandbox points at its folder. This lets a second installer read back
 * what the first wrote, and lets a plain file block the write.
 */
namespace Installer.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Threading;
    using DeepL.ViewModels.Installer;
    using Moq;
    using Xunit;
    using ZeroInstall.Model;

    public class ZeroInstallInstallerTests
    {
        /// <summary>
        /// The cases are compared as versions: 2.10 comes after the running 2.9, although as text
        /// "2.10" sorts before "2.9". An equal version must raise nothing.
        /// </summary>
        [Theory]
        [InlineData("2.10", true)]
        [InlineData("2.9", false)]
        public void CheckForUpdatesRaisesOnlyForAFeedVersionAfterTheRunningOne(string feedVersion, bool isNewer)
        {
            using var sandbox = new Sandbox();
            var installer = sandbox.ZeroInstall(WriteFeed(sandbox, feedVersion));
            // A concurrent queue is used because the event can be raised on another thread than
            // the test's.
            var raised = new ConcurrentQueue<string>();
            installer.NewVersionDownloaded += (sender, e) => raised.Enqueue(e.Version);

            installer.CheckForUpdates();
            installer.WaitUntilUpdateComplete();

            Assert.Equal(isNewer ? new[] { "2.10" } : new string[0], raised);
            sandbox.InstallerViewModel.Verify(
                viewModel => viewModel.OnIsUpdatedTo(new Version(2, 9), new Version(2, 10)),
                isNewer ? Times.Once() : Times.Never());
        }

        [Fact]
        public void WaitUntilUpdateCompleteRethrowsAFailedDownload()
        {
            using var sandbox = new Sandbox();
            // With no feed file, 0install exits with an error, which the stub client turns into an
            // exception. The installer keeps it for WaitUntilUpdateComplete to rethrow.
            var installer = sandbox.ZeroInstall(new FeedUri(Path.Combine(sandbox.Folder, "missing.xml")));

            installer.CheckForUpdates();

            Assert.Throws<AggregateException>(installer.WaitUntilUpdateComplete);
            // After the failure, the update must no longer count as active.
            Assert.False(installer.IsUpdateActive);
        }

        [Fact]
        public void AutorunIsIntegratedInTheBackgroundWhileBusyAndReadBackByANewInstaller()
        {
            using var sandbox = new Sandbox();
            var feed = WriteFeed(sandbox, "1.0");
            IAutoRunRepository autoRun = sandbox.ZeroInstall(feed);
            var enabled = new ConcurrentQueue<bool>();
            var busy = new ConcurrentQueue<bool>();
            using var enabledSubscription = autoRun.ObserveIsAutorunEnabled.Subscribe(enabled.Enqueue);
            using var busySubscription = autoRun.ObserveIsAutorunEnabledBusy.Subscribe(busy.Enqueue);

            autoRun.IsAutorunEnabled = true;
            // Subscribing reports false, then the integration raises the busy flag to true and
            // lowers it to false again, giving three values.
            Assert.True(SpinWait.SpinUntil(() => busy.Count == 3, TimeSpan.FromSeconds(10)));
            Assert.Equal(new[] { false, true }, enabled);
            // A new installer reads the integration state in the background, so the test spins
            // until it turns true.
            IAutoRunRepository readBack = sandbox.ZeroInstall(feed);
            Assert.True(SpinWait.SpinUntil(() => readBack.IsAutorunEnabled, TimeSpan.FromSeconds(10)));

            autoRun.IsAutorunEnabled = false;
            // Disabling adds one more true and false to the busy flag, giving five values.
            Assert.True(SpinWait.SpinUntil(() => busy.Count == 5, TimeSpan.FromSeconds(10)));
            Assert.Equal(new[] { false, true, false, true, false }, busy);
            Assert.Equal(new[] { false, true, false }, enabled);
        }

        [Fact]
        public void AFailedIntegrationIsLoggedAndLowersTheBusyFlag()
        {
            using var sandbox = new Sandbox();
            File.WriteAllText(Path.Combine(sandbox.Folder, "zero-install-stand-in"), string.Empty);
            IAutoRunRepository autoRun = sandbox.ZeroInstall(WriteFeed(sandbox, "1.0"));
            var busy = new ConcurrentQueue<bool>();
            using var subscription = autoRun.ObserveIsAutorunEnabledBusy.Subscribe(busy.Enqueue);

            autoRun.IsAutorunEnabled = true;

            Assert.True(SpinWait.SpinUntil(() => busy.Count == 3, TimeSpan.FromSeconds(10)));
            // After the failed integration, the enabled flag is left false.
            Assert.False(autoRun.IsAutorunEnabled);
            sandbox.Logger.Verify(logger => logger.Error(It.IsAny<string>(), It.IsAny<object[]>()));
        }

        [Fact]
        public void OnRemovalResetsTheUserIdSendsTheStatisticAndLogsAFeedbackPageThatCannotOpen()
        {
            using var sandbox = new Sandbox();
            var installer = sandbox.ZeroInstall(WriteFeed(sandbox, "1.0"));

            // The sandbox's uninstall URL is not valid, so the feedback page cannot open and an
            // error is logged after the reset and the statistic.
            installer.OnRemoval();

            sandbox.UserIdRepository.Verify(repository => repository.Reset());
            sandbox.InstallerViewModel.Verify(viewModel => viewModel.SendUninstallStatistic());
            sandbox.Logger.Verify(logger => logger.Error(It.IsAny<string>(), It.IsAny<object[]>()));
        }

        [Fact]
        public void RestartRunsTheFeed()
        {
            using var sandbox = new Sandbox();
            var installer = sandbox.ZeroInstall(WriteFeed(sandbox, "1.0"));

            installer.Restart();

            // Running goes through the 0install command and the script, so the test waits up to 30
            // seconds for the Started file.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(sandbox.Started), TimeSpan.FromSeconds(30)));
        }

        /// <summary>
        /// Writes a local feed of one version whose program creates the sandbox's Started file.
        /// </summary>
        private static FeedUri WriteFeed(Sandbox sandbox, string version)
        {
            sandbox.WriteProgram(Path.Combine(sandbox.Folder, "run.sh"));
            var feed = Path.Combine(sandbox.Folder, "feed.xml");
            // local-path "." is taken relative to the feed file, so the implementation is the
            // sandbox folder itself, and main runs the run.sh written just before.
            File.WriteAllText(feed, $@"<?xml version=""1.0"" ?>
<interface xmlns=""http://zero-install.sourceforge.net/2004/injector/interface"">
  <name>App</name>
  <summary>test app</summary>
  <implementation id=""."" local-path=""."" version=""{version}"" main=""run.sh"" />
</interface>");
            return new FeedUri(feed);
        }
    }
}

/*
 * Sandbox changes state that the whole process shares: environment variables, the current
 * directory and keys under HKCU. For that reason, the assembly attribute stops xUnit from running
 * tests in parallel. A test creates one Sandbox in a using and builds installers through Squirrel
 * or ZeroInstall. All installers made from one Sandbox share its mocks, its registry root and one
 * CompositeDisposable. Tests may change UpdateUrl or set up further mock calls between
 * construction and use. Dispose first disposes what the installers registered and only then
 * restores the environment and deletes the folder and keys.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Installer.Tests
{
    using System;
    using System.IO;
    using System.Reactive.Disposables;
    using DeepL.Utilities.Logging;
    using DeepL.Utilities.Url;
    using DeepL.ViewModels.Account;
    using DeepL.ViewModels.App;
    using DeepL.ViewModels.Installer;
    using DeepL.Views.Installer;
    using Example;
    using Microsoft.Win32;
    using Moq;
    using ZeroInstall.Model;

    /// <summary>
    /// The caller's side of one test: a temporary folder as working directory and as local and
    /// roaming application data, a registry root of its own under HKCU, an app name of its own and
    /// the services as mocks. Dispose removes them again.
    /// </summary>
    internal sealed class Sandbox : IDisposable
    {
        /// <summary>
        /// This path lies outside the sandbox's own registry root. Dispose therefore deletes
        /// AppName's subkey below it separately, so an uninstall entry written there does not
        /// outlive the test.
        /// </summary>
        private const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

        /// <summary>
        /// The directory is captured by the field initializer, before the constructor replaces it,
        /// so Dispose can restore it.
        /// </summary>
        private readonly string oldDirectory = Environment.CurrentDirectory;
        /// <summary>
        /// A new Guid per sandbox keeps each test's registry root apart from any other's.
        /// </summary>
        private readonly string registryPath = @"Software\InstallerTests\" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// The collection is handed to every installer made here. Dispose disposes it before it
        /// deletes the folder those installers work in.
        /// </summary>
        private readonly CompositeDisposable disposables = new CompositeDisposable();

        public Sandbox()
        {
            Directory.CreateDirectory(this.Folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", this.Folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", this.Folder);
            Environment.CurrentDirectory = this.Folder;
            // CreateSubKey creates the root or opens it, and the RegistryManager resolves all its
            // paths below it.
            this.Registry = new RegistryManager(Microsoft.Win32.Registry.CurrentUser.CreateSubKey(this.registryPath));
            this.AppInfo.Setup(appInfo => appInfo.AppName).Returns(this.AppName);
            this.AppInfo.Setup(appInfo => appInfo.Version).Returns(new Version(2, 9));
            // A lambda is used so the value is read on each call. A test can then set UpdateUrl
            // after creating the sandbox, or after creating an installer.
            this.InstallerViewModel.Setup(viewModel => viewModel.UpdateUrl.FullPathWithQuery).Returns(() => this.UpdateUrl);
            this.InstallerViewModel.Setup(viewModel => viewModel.UpdateUrlAuthentication).Returns(this.Authentication.Object);
            // This is not a valid address, so opening the uninstall feedback page fails. The
            // removal test expects that failure to be logged as an error.
            this.InstallerViewModel.Setup(viewModel => viewModel.UninstallUrl.FullPathWithQuery).Returns("not a url");
            this.InstallerViewModel.Setup(viewModel => viewModel.ContextMenuSupportedFileExtensions).Returns(new[] { ".txt" });
        }

        /// <summary>
        /// Property initializers run before the constructor body, so Folder already has its unique
        /// path when the constructor creates it.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "installer-tests-" + Guid.NewGuid().ToString("N"));

        public string AppName { get; } = "App" + Guid.NewGuid().ToString("N");

        public string UpdateUrl { get; set; } = string.Empty;

        public RegistryManager Registry { get; }

        /// <summary>
        /// The file that a program written by WriteProgram creates when it runs.
        /// </summary>
        public string Started => Path.Combine(this.Folder, "started");

        public Mock<IAppInfoViewModel> AppInfo { get; } = new Mock<IAppInfoViewModel>();

        public Mock<IInstallerViewModel> InstallerViewModel { get; } = new Mock<IInstallerViewModel>();

        public Mock<IUrlAuthentication> Authentication { get; } = new Mock<IUrlAuthentication>();

        public Mock<ILogger> Logger { get; } = new Mock<ILogger>();

        public Mock<IUserIdRepository> UserIdRepository { get; } = new Mock<IUserIdRepository>();

        /// <summary>
        /// Each call builds a new installer. Any work that its constructor does, such as migrating
        /// an old Run value, runs again on every call.
        /// </summary>
        public SquirrelInstaller Squirrel() => new SquirrelInstaller(
            this.InstallerViewModel.Object,
            this.AppInfo.Object,
            this.Logger.Object,
            this.UserIdRepository.Object,
            Mock.Of<IAppSpecificPathsViewModel>(),
            this.Registry,
            this.disposables);

        public ZeroInstallInstaller ZeroInstall(FeedUri feedUri) => new ZeroInstallInstaller(
            feedUri,
            this.AppInfo.Object,
            new AlphaNumericComparer(),
            this.UserIdRepository.Object,
            this.InstallerViewModel.Object,
            this.Registry,
            this.Logger.Object,
            this.disposables);

        public void WriteProgram(string path)
        {
            // The script only touches the Started file. Tests wait for that file to see whether
            // the program was run.
            File.WriteAllText(path, $"#!/bin/sh\ntouch '{this.Started}'\n");
            // The script is made executable and the method waits for chmod to finish, so the file
            // can be started as soon as WriteProgram returns.
            System.Diagnostics.Process.Start("chmod", $"+x \"{path}\"").WaitForExit();
        }

        public void Dispose()
        {
            // Disposing what the installers registered comes first, so no installer work is left
            // using the folder when it is deleted.
            this.disposables.Dispose();
            Environment.CurrentDirectory = this.oldDirectory;
            Environment.SetEnvironmentVariable("ZEROINSTALL_FEED_URI", null);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            Directory.Delete(this.Folder, true);
            // Passing false means a key that was never created does not throw.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(this.registryPath, false);
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(UninstallKeyPath + this.AppName, false);
        }
    }
}

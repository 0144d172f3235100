/*
 * Tests SquirrelInstaller through a Sandbox, with fake releases built by AddRelease. Each release
 * is a full package whose only file is the app's exe, holding its version as text. After an
 * update, the test can read that file to see which release was unpacked. Update tests serve the
 * releases either from a local HttpListener or from a plain folder. An installed version is marked
 * by a package in the AppName/packages folder under the sandbox folder. The remaining tests cover
 * the autorun shortcut, the migration of an old Run value and the restart through the launcher.
 */
namespace Installer.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Net;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using System.Threading;
    using System.Threading.Tasks;
    using DeepL.ViewModels.Installer;
    using DeepL.Views.Installer;
    using Moq;
    using Xunit;

    public class SquirrelInstallerTests
    {
        [Fact]
        public void CheckForUpdatesAppliesTheNewerReleaseFromTheUpdateUrlWithItsAuthorization()
        {
            using var sandbox = new Sandbox();
            var source = Path.Combine(sandbox.Folder, "source");
            // The source holds only 1.1.0, and the installed packages folder holds 1.0.0, so
            // exactly one newer release is available.
            AddRelease(source, sandbox.AppName, "1.1.0");
            AddRelease(Path.Combine(sandbox.Folder, sandbox.AppName, "packages"), sandbox.AppName, "1.0.0");
            sandbox.Authentication.Setup(authentication => authentication.IsValid).Returns(true);
            sandbox.Authentication.Setup(authentication => authentication.Scheme).Returns("Bearer");
            sandbox.Authentication.Setup(authentication => authentication.Parameter).Returns("secret");
            // The update URL and the listener prefix must use the same port. The listener's prefix
            // needs the trailing slash that the URL lacks.
            var port = FreePort();
            sandbox.UpdateUrl = $"http://127.0.0.1:{port}/releases";
            using var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/releases/" } };
            server.Start();
            var authorizations = new List<string>();
            // The loop answers requests on a background thread until the listener stops when the
            // test ends. Each request is answered with the source file named by the last segment
            // of its path, so any file that AddRelease wrote can be fetched.
            Task.Run(() =>
            {
                while (server.IsListening)
                {
                    var context = server.GetContext();
                    // The Authorization header of every request is recorded, so the final assert
                    // can check that the installer sent the mocked credentials each time.
                    authorizations.Add(context.Request.Headers["Authorization"]);
                    var file = File.ReadAllBytes(Path.Combine(source, Path.GetFileName(context.Request.Url.AbsolutePath)));
                    context.Response.OutputStream.Write(file, 0, file.Length);
                    context.Response.Close();
                }
            });
            var installer = sandbox.Squirrel();
            var downloaded = new TaskCompletionSource<string>();
            // SetResult completes the task with the version that the event reports.
            installer.NewVersionDownloaded += (sender, e) => downloaded.SetResult(e.Version);

            installer.CheckForUpdates();
            installer.WaitUntilUpdateComplete();

            Assert.False(installer.IsUpdateActive);
            // The event may arrive after WaitUntilUpdateComplete returns, so the test waits up to
            // ten seconds for it.
            Assert.True(downloaded.Task.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal("1.1.0", downloaded.Task.Result);
            sandbox.InstallerViewModel.Verify(viewModel => viewModel.OnIsUpdatedTo(new Version(1, 0, 0), new Version(1, 1, 0)));
            // The exe in app-1.1.0 holds the text that AddRelease wrote, which shows that the new
            // package was really unpacked.
            Assert.Equal("1.1.0", File.ReadAllText(Path.Combine(sandbox.Folder, sandbox.AppName, "app-1.1.0", sandbox.AppName + ".exe")));
            // Exactly two requests are expected, each carrying the scheme and the parameter joined
            // by one space.
            Assert.Equal(new[] { "Bearer secret", "Bearer secret" }, authorizations);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CheckForUpdatesRaisesNothingWithoutANewerReleaseAndLogsAMissingSource(bool sourceExists)
        {
            using var sandbox = new Sandbox();
            // Here the update source is a plain folder path rather than a URL. When the folder is
            // missing, the check fails inside the installer and is only logged, not thrown.
            sandbox.UpdateUrl = Path.Combine(sandbox.Folder, "source");
            if (sourceExists)
            {
                // The source then offers the same version that is installed, so there is nothing
                // newer to apply.
                AddRelease(sandbox.UpdateUrl, sandbox.AppName, "1.0.0");
            }

            AddRelease(Path.Combine(sandbox.Folder, sandbox.AppName, "packages"), sandbox.AppName, "1.0.0");
            var installer = sandbox.Squirrel();
            var raised = false;
            installer.NewVersionDownloaded += (sender, e) => raised = true;

            installer.CheckForUpdates();
            installer.WaitUntilUpdateComplete();
            // The short sleep gives a late event time to arrive before the test asserts that none
            // was raised.
            Thread.Sleep(200);

            Assert.False(raised);
            sandbox.InstallerViewModel.Verify(viewModel => viewModel.OnIsUpdatedTo(It.IsAny<Version>(), It.IsAny<Version>()), Times.Never());
            sandbox.Logger.Verify(logger => logger.Fatal("UpdateApp: {Exception}", It.IsAny<object[]>()), sourceExists ? Times.Never() : Times.Once());
        }

        [Fact]
        public void AutorunSetterWritesAndDeletesTheStartupShortcutAndReportsEachChangeOnce()
        {
            using var sandbox = new Sandbox();
            IAutoRunRepository autoRun = sandbox.Squirrel();
            var observed = new List<bool>();
            // The first reported value is the state at subscription, false here, as the expected
            // list shows.
            using var subscription = autoRun.ObserveIsAutorunEnabled.Subscribe(observed.Add);

            autoRun.IsAutorunEnabled = true;
            // The shortcut path is relative, so it is looked for in the current directory, which
            // the sandbox has set to its folder.
            Assert.True(File.Exists("DeepL.lnk"));
            // Setting the same value again must not be reported, which is why the expected list
            // holds no second true in a row.
            autoRun.IsAutorunEnabled = true;
            autoRun.IsAutorunEnabled = false;
            Assert.False(File.Exists("DeepL.lnk"));
            autoRun.IsAutorunEnabled = true;

            Assert.Equal(new[] { false, true, false, true }, observed);
            Assert.True(autoRun.IsAutorunEnabled);
            Assert.False(autoRun.IsAutorunEnabledBusy);
        }

        [Fact]
        public void AnOldRunValueIsMigratedToTheStartupShortcutWhenTheInstallerIsCreated()
        {
            using var sandbox = new Sandbox();
            var run = sandbox.Registry.Get(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
            // The old value sits under the Run key inside the sandbox's registry root.
            run.CreateOrOpenKey().SetValue(sandbox.AppName, "app.exe --minimized");

            // Creating the installer is enough to move the old value to the shortcut. No further
            // call is made.
            sandbox.Squirrel();

            Assert.True(File.Exists("DeepL.lnk"));
            // OpenKey must still find the Run key, and only the app's value is expected to be gone
            // from it.
            Assert.Null(run.OpenKey()!.GetValue(sandbox.AppName));
        }

        [Fact]
        public void RestartStartsTheLauncherAboveTheRunningExeOnlyWhenItExists()
        {
            using var sandbox = new Sandbox();
            var installer = sandbox.Squirrel();
            // The launcher is looked for one folder above the assembly that holds
            // SquirrelInstaller, under the name AppName.exe. The unique AppName ensures no such
            // file exists beforehand.
            var launcher = Path.Combine(Path.GetDirectoryName(typeof(SquirrelInstaller).Assembly.Location), "..", sandbox.AppName + ".exe");

            Assert.False(installer.CanRestart);
            // Without a launcher, Restart must return without throwing.
            installer.Restart();

            sandbox.WriteProgram(launcher);
            try
            {
                Assert.True(installer.CanRestart);
                installer.Restart();
                Assert.True(SpinWait.SpinUntil(() => File.Exists(sandbox.Started), TimeSpan.FromSeconds(10)));
            }
            finally
            {
                // The launcher lies outside the sandbox folder, so Dispose would not remove it; it
                // is deleted here instead.
                File.Delete(launcher);
            }
        }

        /// <summary>
        /// Writes a full package whose lib folder holds "&lt;appName&gt;.exe" with the version as its
        /// text, and adds it to the folder's RELEASES file.
        /// </summary>
        private static void AddRelease(string folder, string appName, string version)
        {
            Directory.CreateDirectory(folder);
            var package = Path.Combine(folder, $"{appName}-{version}-full.nupkg");
            // The using block closes the zip before hashing, so the hash and size cover the
            // finished package.
            using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry($"lib/net48/{appName}.exe").Open()))
            {
                writer.Write(version);
            }

            using var sha1 = SHA1.Create();
            // BitConverter gives upper-case hex pairs joined by hyphens, which are then dropped.
            // For example, the bytes AB and 01 give "AB-01" and then "AB01".
            var hash = BitConverter.ToString(sha1.ComputeHash(File.ReadAllBytes(package))).Replace("-", string.Empty);
            // Each call appends one line of hash, file name and size, so a folder may list several
            // releases.
            File.AppendAllLines(Path.Combine(folder, "RELEASES"), new[] { $"{hash} {Path.GetFileName(package)} {new FileInfo(package).Length}" });
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose a free loopback port. The listener is stopped straight
            // away, and only the number is kept.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}

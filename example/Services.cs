/*
 * Implements the DeepL interfaces for the example with the console, environment variables, the
 * registry and this assembly's attributes. Registry access goes through RegistryManager, whose key
 * objects open their key afresh on each call, and UserIdRepository reads and writes its settings
 * key through it. Most values are read once, when each object is built, so a changed environment
 * variable takes effect only in a new object.
 */
namespace Example
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using DeepL.Utilities;
    using DeepL.Utilities.Logging;
    using DeepL.Utilities.Url;
    using DeepL.ViewModels.Account;
    using DeepL.ViewModels.App;
    using DeepL.ViewModels.Installer;
    using DeepL.ViewModels.Registry;
    using DeepL.Views.Installer;
    using Microsoft.Win32;

    public class ConsoleLogger : ILogger
    {
        public void Info(string messageTemplate, params object[] args) => Write("INFO", messageTemplate, args);

        public void Warning(string messageTemplate, params object[] args) => Write("WARNING", messageTemplate, args);

        public void Error(string messageTemplate, params object[] args) => Write("ERROR", messageTemplate, args);

        public void Fatal(string messageTemplate, params object[] args) => Write("FATAL", messageTemplate, args);

        /// <summary>
        /// The template is printed as it is, not filled in, with the arguments after it:
        /// Info("Saved {Path}", "a.txt") prints "INFO: Saved {Path} | a.txt", and a call with no
        /// arguments ends in " | ".
        /// </summary>
        private static void Write(string level, string messageTemplate, object[] args) =>
            Console.WriteLine($"{level}: {messageTemplate} | {string.Join(" | ", args)}");
    }

    /// <summary>
    /// Gives the keys under one root key, such as HKEY_CURRENT_USER.
    /// </summary>
    public class RegistryManager : IRegistryManager
    {
        private readonly RegistryKey root;

        public RegistryManager(RegistryKey root)
        {
            this.root = root;
        }

        /// <summary>
        /// Nothing is opened here. The returned object holds only the root and the path, and each
        /// of its methods opens the key again, so callers own every RegistryKey that they get from
        /// it.
        /// </summary>
        public IRegistryKeyInfo Get(string keyPath) => new RegistryKeyInfo(this.root, keyPath);

        private class RegistryKeyInfo : IRegistryKeyInfo
        {
            private readonly RegistryKey root;
            private readonly string keyPath;

            public RegistryKeyInfo(RegistryKey root, string keyPath)
            {
                this.root = root;
                this.keyPath = keyPath;
            }

            /// <summary>
            /// Passing true opens the key writable, and OpenSubKey gives null when the key is
            /// missing.
            /// </summary>
            public RegistryKey? OpenKey() => this.root.OpenSubKey(this.keyPath, true);

            /// <summary>
            /// CreateSubKey creates any missing keys along the path and opens the key writable.
            /// </summary>
            public RegistryKey CreateOrOpenKey() => this.root.CreateSubKey(this.keyPath);

            /// <summary>
            /// Passing false makes a missing key a no-op instead of an exception.
            /// </summary>
            public void DeleteKey() => this.root.DeleteSubKeyTree(this.keyPath, false);
        }
    }

    /// <summary>
    /// Name and version from this program's assembly; statistics are printed.
    /// </summary>
    public class AppInfo : IAppInfoViewModel
    {
        /// <summary>
        /// This needs an AssemblyProduct attribute on the assembly. AppSpecificPaths also builds an
        /// AppInfo just to read this name.
        /// </summary>
        public string AppName { get; } = typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyProductAttribute>().Product;

        public Version Version { get; } = typeof(AppInfo).Assembly.GetName().Version;

        public void PublishInstalledStatistic() => Console.WriteLine("Statistic: installed");

        public void PublishReinstalledStatistic() => Console.WriteLine("Statistic: reinstalled");
    }

    /// <summary>
    /// Settings from the environment: UPDATE_URL, UPDATE_AUTHORIZATION ("Scheme parameter") and
    /// UNINSTALL_URL.
    /// </summary>
    public class InstallerViewModel : IInstallerViewModel, IUrlAuthentication
    {
        /// <summary>
        /// The value is split at the first space into at most two parts, so "Bearer a b" gives
        /// Scheme "Bearer" and Parameter "a b". An unset variable gives one empty part, and IsValid
        /// is then false.
        /// </summary>
        private readonly string[] authorization = (Environment.GetEnvironmentVariable("UPDATE_AUTHORIZATION") ?? string.Empty).Split(new[] { ' ' }, 2);

        public IUrl UpdateUrl { get; } = new Url(Environment.GetEnvironmentVariable("UPDATE_URL") ?? string.Empty);

        public IUrlAuthentication UpdateUrlAuthentication => this;

        public IUrl UninstallUrl { get; } = new Url(Environment.GetEnvironmentVariable("UNINSTALL_URL") ?? string.Empty);

        public IEnumerable<string> ContextMenuSupportedFileExtensions { get; } = new[] { ".txt", ".docx" };

        public bool IsValid => this.authorization.Length == 2;

        /// <summary>
        /// There is no IsValid check here: a value without a space gives the whole value, and an
        /// unset variable gives the empty string.
        /// </summary>
        public string Scheme => this.authorization[0];

        public string Parameter => this.IsValid ? this.authorization[1] : string.Empty;

        public void OnIsUpdatedTo(Version oldVersion, Version newVersion) => Console.WriteLine($"Updated from {oldVersion} to {newVersion}");

        public void SendUninstallStatistic() => Console.WriteLine("Statistic: uninstalled");

        private class Url : IUrl
        {
            public Url(string fullPathWithQuery)
            {
                this.FullPathWithQuery = fullPathWithQuery;
            }

            public string FullPathWithQuery { get; }
        }
    }

    /// <summary>
    /// The user id in the settings key; a missing id marks the first run, a reset leaves the
    /// Uninstalled value that marks a later install as a reinstall.
    /// </summary>
    public class UserIdRepository : IUserIdRepository
    {
        private readonly IRegistryKeyInfo settings;

        public UserIdRepository(IRegistryManager registryManager)
        {
            // Building the repository creates the settings key and, when the key has no id, stores
            // a new GUID. IsFirstRun is therefore true only for this instance, and a later start
            // reads the stored id and gets false.
            this.settings = registryManager.Get(Constants.DeepLRegistrySettings);
            var key = this.settings.CreateOrOpenKey();
            this.IsFirstRun = key.GetValue(Constants.DeepLRegistrySettingsId) == null;
            if (this.IsFirstRun)
            {
                key.SetValue(Constants.DeepLRegistrySettingsId, Guid.NewGuid().ToString());
            }
        }

        public bool IsFirstRun { get; }

        public void Reset()
        {
            var key = this.settings.CreateOrOpenKey();
            // Passing false makes a missing id a no-op, so Reset can run twice. The Uninstalled
            // value gets the current UTC time in round-trip ("o") format.
            key.DeleteValue(Constants.DeepLRegistrySettingsId, false);
            key.SetValue(Constants.DeepLRegistrySettingsUninstalled, DateTime.UtcNow.ToString("o"));
        }
    }

    /// <summary>
    /// The company's data folder and the app's folder (Squirrel's root) under the local app data.
    /// </summary>
    public class AppSpecificPaths : IAppSpecificPathsViewModel
    {
        private static readonly string LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        /// <summary>
        /// The folder is named after the AssemblyCompany attribute, which must be present.
        /// </summary>
        public string DeepLLocalAppDataDirectory { get; } =
            Path.Combine(LocalAppData, typeof(AppSpecificPaths).Assembly.GetCustomAttribute<AssemblyCompanyAttribute>().Company);

        /// <summary>
        /// An AppInfo is built only to read its product name, which names the app's folder.
        /// </summary>
        public string DeepLLocalAppDataExecutableDirectory { get; } = Path.Combine(LocalAppData, new AppInfo().AppName);
    }

    /// <summary>
    /// Compares runs of digits by their numeric value and the rest ordinally, so "2.10" follows "2.9".
    /// </summary>
    public class AlphaNumericComparer : IAlphaNumericComparer
    {
        public int Compare(string x, string y)
        {
            // Because the pattern captures, Split keeps the digit runs: "2.10" gives "", "2", ".",
            // "10", "" and "2.9" gives "", "2", ".", "9", "". At the fourth part, "10" is compared
            // with "09" and wins. A null string makes Regex.Split throw.
            var left = Regex.Split(x, @"(\d+)");
            var right = Regex.Split(y, @"(\d+)");
            for (var i = 0; i < Math.Min(left.Length, right.Length); i++)
            {
                // Split puts the digit runs at odd places; padding them makes ordinal order numeric.
                var width = i % 2 == 1 ? Math.Max(left[i].Length, right[i].Length) : 0;
                var result = string.CompareOrdinal(left[i].PadLeft(width, '0'), right[i].PadLeft(width, '0'));
                if (result != 0)
                {
                    return result;
                }
            }

            // This is reached when every shared part matched after padding. Equal counts give 0,
            // so "v1" and "v01" compare as equal.
            return left.Length.CompareTo(right.Length);
        }
    }
}

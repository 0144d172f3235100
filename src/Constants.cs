/*
 * Shared constants: the conditional-compilation symbol that enables update code, registry names
 * for the app's settings key, and the check and reminder intervals.
 */
namespace DeepL.Views.Installer
{
    using System;

    public static class Constants
    {
        /// <summary>
        /// Symbol used with [Conditional], so methods marked with it run only in builds that define
        /// RELEASE.
        /// </summary>
        public const string Release = "RELEASE";

        public const string DeepLRegistrySettings = @"SOFTWARE\DeepL";
        public const string DeepLRegistrySettingsId = "ID";
        public const string DeepLRegistrySettingsUninstalled = "Uninstalled";

        public static TimeSpan InstallCheckInterval { get; } = TimeSpan.FromHours(3);

        public static TimeSpan InstalledNotificationInterval { get; } = TimeSpan.FromHours(2);
    }
}

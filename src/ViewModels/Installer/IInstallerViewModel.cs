namespace DeepL.ViewModels.Installer
{
    using System;
    using System.Collections.Generic;
    using DeepL.Utilities.Url;

    public interface IInstallerViewModel
    {
        IUrl UpdateUrl { get; }

        IUrlAuthentication UpdateUrlAuthentication { get; }

        IUrl UninstallUrl { get; }

        /// <summary>
        /// Extensions, such as ".txt", for which the context-menu entry is shown.
        /// </summary>
        IEnumerable<string> ContextMenuSupportedFileExtensions { get; }

        void OnIsUpdatedTo(Version oldVersion, Version newVersion);

        void SendUninstallStatistic();
    }
}

namespace DeepL.Views.Installer
{
    using System;

    /// <summary>
    /// Carries the new release's version as a string to NewVersionDownloaded handlers.
    /// </summary>
    public class NewVersionDownloadedEventArgs : EventArgs
    {
        public NewVersionDownloadedEventArgs(string version)
        {
            Version = version;
        }

        public string Version { get; }
    }
}

namespace DeepL.ViewModels.Installer
{
    public class NewVersionNotificationViewModel
    {
        public NewVersionNotificationViewModel(string version)
        {
            this.Version = version;
        }

        /// <summary>
        /// Version text of the downloaded release.
        /// </summary>
        public string Version { get; }
    }
}

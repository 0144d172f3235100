namespace DeepL.ViewModels.App
{
    /// <summary>
    /// The application's folders under the local application data, deleted on uninstall.
    /// </summary>
    public interface IAppSpecificPathsViewModel
    {
        string DeepLLocalAppDataDirectory { get; }

        string DeepLLocalAppDataExecutableDirectory { get; }
    }
}

namespace DeepL.ViewModels.App
{
    using System;

    public interface IAppInfoViewModel
    {
        string AppName { get; }

        /// <summary>
        /// Version of the running application.
        /// </summary>
        Version Version { get; }

        void PublishInstalledStatistic();

        void PublishReinstalledStatistic();
    }
}

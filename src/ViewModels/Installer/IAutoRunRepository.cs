namespace DeepL.ViewModels.Installer
{
    using System;

    /// <summary>
    /// Whether the application starts at user login.
    /// </summary>
    public interface IAutoRunRepository
    {
        bool IsAutorunEnabled { get; set; }

        IObservable<bool> ObserveIsAutorunEnabled { get; }

        /// <summary>
        /// True while a change of the autorun state is being applied.
        /// </summary>
        bool IsAutorunEnabledBusy { get; }

        IObservable<bool> ObserveIsAutorunEnabledBusy { get; }
    }
}

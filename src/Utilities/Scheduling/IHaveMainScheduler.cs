namespace DeepL.Utilities.Scheduling
{
    using System.Reactive.Concurrency;

    /// <summary>
    /// Gives the scheduler of the application's main (UI) thread.
    /// </summary>
    public interface IHaveMainScheduler
    {
        IScheduler MainScheduler { get; }
    }
}

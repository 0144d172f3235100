namespace DeepL.ViewModels.Account
{
    public interface IUserIdRepository
    {
        /// <summary>
        /// True when the application runs for the first time for this user.
        /// </summary>
        bool IsFirstRun { get; }

        void Reset();
    }
}

namespace DeepL.Utilities.Url
{
    /// <summary>
    /// Credentials for a URL, sent as the Authorization header "Scheme Parameter" when valid.
    /// </summary>
    public interface IUrlAuthentication
    {
        bool IsValid { get; }

        string Scheme { get; }

        string Parameter { get; }
    }
}

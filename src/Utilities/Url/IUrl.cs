/*
 * A URL given as one string, with its path and query.
 */
namespace DeepL.Utilities.Url
{
    public interface IUrl
    {
        string FullPathWithQuery { get; }
    }
}

// Stand-in for the ZeroInstall.Model types that the installer uses: the feed URI, the feed URI of
// the running deployment (from the ZEROINSTALL_FEED_URI environment variable) and the selections
// that a download gives.
namespace ZeroInstall.Model
{
    using System;

    public sealed class FeedUri
    {
        private readonly string uri;

        public FeedUri(string uri)
        {
            this.uri = uri;
        }

        public override string ToString() => this.uri;
    }

    public static class ZeroInstallEnvironment
    {
        /// <summary>
        /// The feed that this program was started from, or null when it was not started by 0install.
        /// </summary>
        public static FeedUri? FeedUri => Environment.GetEnvironmentVariable("ZEROINSTALL_FEED_URI") is { Length: > 0 } uri
            ? new FeedUri(uri)
            : null;
    }

    public class Selections
    {
        public Selections(ImplementationSelection mainImplementation)
        {
            this.MainImplementation = mainImplementation;
        }

        public ImplementationSelection MainImplementation { get; }
    }

    public class ImplementationSelection
    {
        public ImplementationSelection(string? versionString)
        {
            this.VersionString = versionString;
        }

        public string? VersionString { get; }
    }
}

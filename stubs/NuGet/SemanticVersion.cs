// Stand-in for NuGet.SemanticVersion as the Squirrel stand-in uses it: a release version that is
// compared and shown. Written from its callers; pre-release labels are not kept.
namespace NuGet
{
    using System;

    public class SemanticVersion
    {
        public SemanticVersion(Version version)
        {
            this.Version = version;
        }

        public Version Version { get; }

        public static SemanticVersion Parse(string version) => new SemanticVersion(System.Version.Parse(version));

        public static bool operator >(SemanticVersion left, SemanticVersion right) => left.Version > right.Version;

        public static bool operator <(SemanticVersion left, SemanticVersion right) => left.Version < right.Version;

        public override string ToString() => this.Version.ToString();
    }
}

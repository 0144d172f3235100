// Stand-in for Squirrel's release entries and update information, written from the callers of the
// Squirrel stand-in. A RELEASES line reads "SHA1 File-1.2.3-full.nupkg size".
namespace Squirrel
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using NuGet;

    /// <summary>
    /// Only Update is defined in this stub, whereas Squirrel's enum also has Install.
    /// </summary>
    public enum UpdaterIntention
    {
        Update,
    }

    public class ReleaseEntry
    {
        /// <summary>
        /// This stub accepts only numeric versions of two to four parts, so a name like
        /// App-1.2.3-beta-full.nupkg is refused here, whereas Squirrel reads pre-release versions.
        /// </summary>
        private static readonly Regex FileNameVersion = new Regex(@"-(\d+(?:\.\d+){1,3})-(full|delta)\.nupkg$", RegexOptions.IgnoreCase);

        private ReleaseEntry(string sha1, string filename, long filesize)
        {
            var match = FileNameVersion.Match(filename);
            if (!match.Success)
            {
                throw new InvalidDataException($"No version in release file name '{filename}'.");
            }

            this.SHA1 = sha1;
            this.Filename = filename;
            this.Filesize = filesize;
            this.Version = SemanticVersion.Parse(match.Groups[1].Value);
            this.IsDelta = string.Equals(match.Groups[2].Value, "delta", StringComparison.OrdinalIgnoreCase);
        }

        public string SHA1 { get; }

        public string Filename { get; }

        public long Filesize { get; }

        public SemanticVersion Version { get; }

        public bool IsDelta { get; }

        public string EntryAsString => $"{this.SHA1} {this.Filename} {this.Filesize}";

        public static List<ReleaseEntry> ParseReleaseFile(string content)
        {
            return content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(fields => fields.Length > 0)
                .Select(fields => fields.Length == 3
                    ? new ReleaseEntry(fields[0], fields[1], long.Parse(fields[2]))
                    : throw new InvalidDataException($"Bad RELEASES line '{string.Join(" ", fields)}'."))
                .ToList();
        }
    }

    public class UpdateInfo
    {
        public UpdateInfo(ReleaseEntry? currentlyInstalledVersion, ReleaseEntry? futureReleaseEntry, List<ReleaseEntry> releasesToApply)
        {
            this.CurrentlyInstalledVersion = currentlyInstalledVersion;
            this.FutureReleaseEntry = futureReleaseEntry;
            this.ReleasesToApply = releasesToApply;
        }

        public ReleaseEntry? CurrentlyInstalledVersion { get; }

        public ReleaseEntry? FutureReleaseEntry { get; }

        public List<ReleaseEntry> ReleasesToApply { get; }
    }
}

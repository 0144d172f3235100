// Stand-in for Squirrel's Windows shell link. There is no Windows shell here: Save writes the
// link's fields to the file, one "Name=value" line each.
namespace Squirrel.Shell
{
    using System;
    using System.IO;

    public class ShellLink : IDisposable
    {
        public string? Target { get; set; }

        public string? Arguments { get; set; }

        public string? IconPath { get; set; }

        public int IconIndex { get; set; }

        public string? WorkingDirectory { get; set; }

        public string? Description { get; set; }

        public void Save(string linkFile)
        {
            File.WriteAllLines(linkFile, new[]
            {
                $"Target={this.Target}",
                $"Arguments={this.Arguments}",
                $"IconPath={this.IconPath}",
                $"IconIndex={this.IconIndex}",
                $"WorkingDirectory={this.WorkingDirectory}",
                $"Description={this.Description}",
            });
        }

        public void Dispose()
        {
        }
    }
}

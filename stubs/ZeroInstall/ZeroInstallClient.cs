// Stand-in for ZeroInstall.Client: hands download and run on to Debian's "0install" command.
// Desktop integration, which that command lacks, is kept here as the list of integrated categories
// of each feed, in a file under the user's application data.
namespace ZeroInstall.Client
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using ZeroInstall.Model;

    public interface IZeroInstallClient
    {
        Task<Selections> DownloadAsync(FeedUri uri, bool refresh = false);

        void Run(FeedUri uri);

        Task<ISet<string>> GetIntegrationAsync(FeedUri uri);

        Task IntegrateAsync(FeedUri uri, IEnumerable<string>? add = null, IEnumerable<string>? remove = null);
    }

    public class ZeroInstallClient : IZeroInstallClient
    {
        public static IZeroInstallClient Detect => new ZeroInstallClient();

        /// <summary>
        /// Runs "0install download [--refresh] --xml URI" and gives the selection of the feed itself.
        /// </summary>
        public async Task<Selections> DownloadAsync(FeedUri uri, bool refresh = false)
        {
            var xml = await Task.Run(() => Execute($"download {(refresh ? "--refresh " : string.Empty)}--xml \"{uri}\"")).ConfigureAwait(false);
            var selections = XDocument.Parse(xml).Root;
            var main = selections.Elements(selections.Name.Namespace + "selection")
                .First(selection => (string)selection.Attribute("interface") == (string)selections.Attribute("interface"));
            return new Selections(new ImplementationSelection((string?)main.Attribute("version")));
        }

        public void Run(FeedUri uri) => Process.Start(new ProcessStartInfo("0install", $"run \"{uri}\"") { UseShellExecute = false });

        public Task<ISet<string>> GetIntegrationAsync(FeedUri uri)
        {
            var file = IntegrationFile(uri);
            ISet<string> categories = new HashSet<string>(File.Exists(file) ? File.ReadAllLines(file) : new string[0]);
            return Task.FromResult(categories);
        }

        public async Task IntegrateAsync(FeedUri uri, IEnumerable<string>? add = null, IEnumerable<string>? remove = null)
        {
            var categories = await this.GetIntegrationAsync(uri).ConfigureAwait(false);
            categories.UnionWith(add ?? Enumerable.Empty<string>());
            categories.ExceptWith(remove ?? Enumerable.Empty<string>());
            var file = IntegrationFile(uri);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllLines(file, categories);
        }

        private static string IntegrationFile(FeedUri uri) => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "zero-install-stand-in",
            Uri.EscapeDataString(uri.ToString()));

        private static string Execute(string arguments)
        {
            var startInfo = new ProcessStartInfo("0install", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var process = Process.Start(startInfo);
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException($"0install {arguments} failed: {error.Result}");
            }

            return output;
        }
    }
}

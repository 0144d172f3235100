// Stand-in for Squirrel's file downloader: fetches over HTTP with the WebClient that it is given,
// through the client's async calls, so that the client's CancelAsync stops a download.
namespace Squirrel
{
    using System.Net;
    using System.Threading.Tasks;

    public interface IFileDownloader
    {
        Task<byte[]> DownloadUrl(string url);
    }

    public class FileDownloader : IFileDownloader
    {
        private readonly WebClient webClient;

        public FileDownloader(WebClient webClient)
        {
            this.webClient = webClient;
        }

        public Task<byte[]> DownloadUrl(string url) => this.webClient.DownloadDataTaskAsync(url);
    }
}

namespace DeepL.Utilities.Process
{
    using System;
    using System.Diagnostics;

    public static class ProcessHelper
    {
        /// <summary>
        /// Opens the page in the user's browser through the shell.
        /// </summary>
        public static void OpenExternalWebsite(Uri uri)
        {
            System.Diagnostics.Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
    }
}

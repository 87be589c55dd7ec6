using System;
using System.IO;
using System.Net.Http;

namespace Zalretec.Loader
{
    public enum Status : byte { Downloaded, Stored, NotAvailable }

    /// <summary>
    /// Keeps a local copy of a file that is published on the download server.
    /// </summary>
    public static class FileLoader
    {
        private static readonly HttpClient _Client = new HttpClient();

        /// <summary>
        /// Downloads url into path unless preventDownloading is set. When downloading is prevented
        /// or fails, the copy already at path is used; NotAvailable means there is neither.
        /// </summary>
        public static Status LoadFile(string path, string url, bool preventDownloading)
        {
            if (!preventDownloading)
            {
                try
                {
                    // Read completely before the stored copy is replaced, so a broken download
                    // leaves it intact.
                    byte[] content = _Client.GetByteArrayAsync(url).Result;
                    File.WriteAllBytes(path, content);
                    return Status.Downloaded;
                }
                catch (Exception)
                {
                }
            }

            return File.Exists(path) ? Status.Stored : Status.NotAvailable;
        }
    }
}

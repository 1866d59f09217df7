/*
 * Two Run overloads fetch a URL with WebClient, one to a file and one into a byte array. Each
 * blocks on the download task until it ends, and any failure is logged and becomes false. The
 * optional handler is attached before the download starts, so it receives that download's progress
 * events.
 */
using System;
using System.Net;
using Launcher.Implement.Log;

namespace Launcher.Networking
{
    public static class Downloader
    {
        /// <summary>
        /// Downloads url to the file path, raising progress as it goes.
        /// </summary>
        public static bool Run(string url, string path, DownloadProgressChangedEventHandler progress)
        {
            try
            {
                using (var client = new WebClient())
                {
                    if (progress != null)
                        client.DownloadProgressChanged += progress;
                    // Wait, like Result below, wraps a failure in AggregateException, which the
                    // catch logs whole.
                    client.DownloadFileTaskAsync(url, path).Wait();
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                return false;
            }
        }

        /// <summary>
        /// Downloads url into memory. Without useCache, caches on the way are asked for a fresh copy.
        /// </summary>
        public static bool Run(string url, bool useCache, out byte[] data, DownloadProgressChangedEventHandler progress)
        {
            data = null;
            try
            {
                using (var client = new WebClient())
                {
                    // Without useCache the no-cache request header asks intermediate caches for a
                    // fresh copy. With useCache no cache header is sent.
                    if (!useCache)
                        client.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                    if (progress != null)
                        client.DownloadProgressChanged += progress;
                    data = client.DownloadDataTaskAsync(url).Result;
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                return false;
            }
        }
    }
}

/*
 * Downloads a file from a URL into a folder in the background. Download creates the folder if
 * needed, deletes any existing file of the same name, and then starts WebClient.DownloadFileAsync,
 * returning before the transfer ends. The completion handler disposes the client that raised it
 * and takes no further action, so callers get no notice of success or failure. Errors thrown while
 * setting up are logged.
 */
using System;
using System.Net;
using System.ComponentModel;
using System.IO;

namespace SkyTaskClient.Https
{
    public class DownloadHelper
    {
        private WebClient client;

        public DownloadHelper()
        {
            client = new WebClient();
        }

        /// <summary>
        /// 下载文件
        /// </summary>
        /// <param name="url">下载地址(绝对路径)</param>
        /// <param name="path">保存路径</param>
        /// <param name="fileName">保存的文件名</param>
        public void Download(string url, string path, string fileName)
        {
            try
            {
                // Each call makes a fresh client, replacing the one from the constructor; because
                // the handler disposes through sender, every download disposes its own client.
                client = new WebClient();
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);//先创建保存的目录
                }
                // Joined with a backslash, so the path is meant in Windows form.
                string filepath = path + @"\" + fileName;
                if (File.Exists(filepath))
                {
                    File.Delete(filepath);//如已存在相同文件名，这里先删除。
                }

                client.DownloadFileCompleted += new AsyncCompletedEventHandler(client_DownloadFileCompleted);//注册下载完成事件
                client.DownloadFileAsync(new Uri(url), filepath);
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
            }
        }

        /// <summary>
        /// Runs once per download on completion; error and cancellation both end here silently
        /// after disposal.
        /// </summary>
        private void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            ((WebClient)sender).Dispose();
            if (e.Error != null)
            {
                return;//下载失败

            }
            if (e.Cancelled)
            {
                return;//下载取消
            }
        }
    }
}

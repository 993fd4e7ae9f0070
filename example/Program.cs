/*
 * Logs in with the user name and password given on the command line, then uses the returned token
 * to print the tasks current at this moment and the notices with status "0". It marks the first of
 * those notices read and downloads the user's avatar into an "avatar" folder under the current
 * directory. DataRepository.WebUrl is static and must be set before the first call, and every
 * later call needs the token that login returns.
 */
using SkyTaskClient.Https;
using SkyTaskClient.Https.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SkyTaskClient.Example
{
    /// <summary>
    /// Shows a caller the library. Arguments: the API URL (e.g. http://127.0.0.1:8080/api/), user name, password.
    /// </summary>
    public class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // The three arguments are indexed without a length check, so fewer than three throw
            // IndexOutOfRangeException.
            DataRepository.WebUrl = args[0];
            User user = await DataRepository.GetUserId(args[1], args[2]);
            if (user == null)
            {
                Console.WriteLine("Login failed for " + args[1]);
                return 1;
            }
            Console.WriteLine("User: {0} (cid {1}, avatar {2})", user.Nickname, user.Cid, user.Avatar);

            // The moment is sent as Unix seconds in decimal text, for example "1700000000".
            foreach (TaskInfo task in await DataRepository.GetTaskList(user.Token, DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString()))
            {
                Console.WriteLine("Task, level {0}: {1} - {2} (ends {3})", task.Level, task.Name, task.ContentStr, task.EndTimeStr);
            }

            // The tests show that status "0" lists the unread notices.
            List<Notice> notices = await DataRepository.GetMsgList(user.Token, "0");
            foreach (Notice notice in notices)
            {
                Console.WriteLine("Notice: {0}: {1} (ends {2})", notice.NicknameStr, notice.Eventname, notice.EndTimeStr);
            }
            if (notices.Count > 0)
            {
                DataResult read = await DataRepository.ReadMsgList(user.Token, notices[0].Eid);
                Console.WriteLine("Marked notice {0} read: status {1}", notices[0].Eid, read.Status);
            }

            string fileName = Path.GetFileName(new Uri(user.Avatar).LocalPath);
            string saved = Path.GetFullPath(Path.Combine("avatar", fileName));
            new DownloadHelper().Download(user.Avatar, "avatar", fileName);
            // The download completes in the background: wait for the file, ten seconds at most.
            for (int i = 0; i < 100 && !(File.Exists(saved) && new FileInfo(saved).Length > 0); i++)
            {
                Thread.Sleep(100);
            }
            Console.WriteLine(File.Exists(saved) ? "Avatar saved at " + saved : "Avatar not downloaded");
            return 0;
        }
    }
}

/*
 * Checks that Logger.Instance appends to a log file named after the current date, in a "log"
 * folder under the current directory. Each line begins with a timestamp and " ==> ", and an
 * exception is written with a fixed prefix before its message.
 */
using System;
using System.IO;
using Xunit;

// HttpHelper and DataRepository keep static state (failCount, WebUrl).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SkyTaskClient.Https.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void Log_AppendsDatedLinesToTheDaysFile()
        {
            string old = Environment.CurrentDirectory;
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            try
            {
                // CurrentDirectory is process-wide, so the finally block restores it.
                Environment.CurrentDirectory = dir;
                Logger.Instance.Log("first");
                Logger.Instance.Log(new InvalidOperationException("second"));

                string file = Path.Combine(dir, "log", DateTime.Now.ToString("yyyyMMdd") + ".log");
                string text = File.ReadAllText(file);
                // The anchor ^ requires the file to start with the first entry. \r?\n accepts
                // either line ending.
                Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d ==> first\r?\n\d{4}-\d\d-\d\d \d\d:\d\d:\d\d ==> 异常信息：second", text);
            }
            finally
            {
                Environment.CurrentDirectory = old;
                Directory.Delete(dir, true);
            }
        }
    }
}

/*
 * Integration tests that drive the client's login, task, notice, raw HTTP and download calls over
 * loopback HTTP. They check the results against the records in data.json and against avatar.png,
 * both in the test assembly's folder. xUnit builds the class anew for every test and disposes it
 * afterwards, so each test gets new tokens and notices that are still unread. Two tests run their
 * own endpoint, either absent or failing, to check HttpHelper's retries and error messages.
 */
using SkyTaskClient.Https.Models;
using SkyTaskClient.Stubs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SkyTaskClient.Https.Tests
{
    /// <summary>
    /// Each test gets a fresh stand-in server (stubs/ApiServer) on a free loopback port, loaded
    /// from its data.json, with DataRepository.WebUrl pointed at it.
    /// </summary>
    public class ApiTests : IDisposable
    {
        private readonly ApiServer server;
        private readonly string site;
        /// <summary>
        /// The server serves files from the folder of its data file, so the same avatar.png is both
        /// served and used as the expected bytes.
        /// </summary>
        private readonly string folder = AppDomain.CurrentDomain.BaseDirectory;

        public ApiTests()
        {
            int port = FreePort();
            server = new ApiServer(port, Path.Combine(folder, "data.json"));
            site = "http://127.0.0.1:" + port + "/";
            // WebUrl is static, so these tests must not run in parallel; LoggerTests.cs turns
            // parallel runs off for the whole assembly.
            DataRepository.WebUrl = site + "api/";
        }

        public void Dispose()
        {
            // Closing the listener makes GetContext throw in the server's thread, which then ends.
            server.Stop();
        }

        private static int FreePort()
        {
            // Port 0 lets the operating system pick a free port. The probe is stopped so the
            // server can bind to that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static string Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        }

        [Fact]
        public async Task Login_GivesTheUser()
        {
            User user = await DataRepository.GetUserId("zhangsan", "123456");

            Assert.Equal("张三", user.Nickname);
            // The server builds the avatar URL as the scheme, host and port, then "/", then the
            // stored name. With avatar.png stored, that equals site + "avatar.png".
            Assert.Equal(site + "avatar.png", user.Avatar);
            Assert.Equal(1, user.Cid);
            Assert.NotEmpty(user.Token);
            // The password holds &, +, % and =. It matches on the server only if the client
            // encodes these characters in the form body.
            Assert.Equal("李四", (await DataRepository.GetUserId("lisi", "6543&21+%=")).Nickname);
        }

        [Fact]
        public async Task Login_WrongPassword_GivesNull()
        {
            // For a wrong password the server answers status 0 with null data. The test expects
            // GetUserId to turn that into null.
            Assert.Null(await DataRepository.GetUserId("zhangsan", "654321"));
        }

        [Fact]
        public async Task TaskList_GivesTodaysTasksOfEveryLevel()
        {
            User user = await DataRepository.GetUserId("zhangsan", "123456");

            List<TaskInfo> tasks = await DataRepository.GetTaskList(user.Token, Now());

            // The server groups today's events under the levels "1" to "4", checked in that order.
            // The client's flat list is expected to keep that order.
            Assert.Equal(new[] { 101, 102, 103 }, tasks.Select(t => t.Eid));
            Assert.Equal(new[] { 1, 2, 3 }, tasks.Select(t => t.Level));
            Assert.Equal("每周五提交周报", tasks[0].ContentStr);
            Assert.Equal("暂无！", tasks[2].ContentStr);
            // The expected date is converted the same way as the client's (Unix seconds, then a
            // local yyyy-MM-dd date), so the check holds in any time zone.
            Assert.Equal(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(2082758399).ToLocalTime().ToString("yyyy-MM-dd"), tasks[0].EndTimeStr);
        }

        [Fact]
        public async Task TaskList_UnknownToken_GivesNull()
        {
            Assert.Null(await DataRepository.GetTaskList("unknown", Now()));
        }

        [Fact]
        public async Task MsgList_GivesTheUnreadNotices()
        {
            User user = await DataRepository.GetUserId("zhangsan", "123456");

            List<Notice> notices = await DataRepository.GetMsgList(user.Token, "0");

            Assert.Equal(new[] { "101", "102" }, notices.Select(n => n.Eid));
            Assert.Equal("李四 给你发布了任务", notices[0].NicknameStr);
            Assert.Equal("周报", notices[0].Eventname);
            Assert.Equal(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(2082758399).ToLocalTime().ToString("yyyy-MM-dd"), notices[0].EndTimeStr);
        }

        [Fact]
        public async Task ReadMsg_TakesTheNoticeOffTheUnreadList()
        {
            User user = await DataRepository.GetUserId("zhangsan", "123456");

            DataResult result = await DataRepository.ReadMsgList(user.Token, "101");

            Assert.Equal(1, result.Status);
            // readMsg sets the notice's status to 1 in the server's memory. The test can rely on
            // notice 101 being unread at the start only because each test has its own server.
            Assert.Equal(new[] { "102" }, (await DataRepository.GetMsgList(user.Token, "0")).Select(n => n.Eid));
        }

        [Fact]
        public async Task ReadMsg_AnotherUsersNotice_AnswersStatus0()
        {
            User user = await DataRepository.GetUserId("zhangsan", "123456");

            // The server looks up the eid only among the notices addressed to the token's owner.
            // Notice 201 is addressed to someone else, so the answer has status 0.
            Assert.Equal(0, (await DataRepository.ReadMsgList(user.Token, "201")).Status);
        }

        [Fact]
        public async Task Http_GetAndPost_GiveTheServersAnswer()
        {
            // The server sends files only in answer to a GET, so a matching body shows that this
            // call with null extras sends a GET.
            using (HttpWebResponse response = HttpHelper.GetHttpResponse(site + "avatar.png", null, null, null))
            using (var body = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(body);
                Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "avatar.png")), body.ToArray());
            }
            var login = new Dictionary<string, string> { { "username", "lisi" }, { "password", "6543&21+%=" } };

            // The server trims '/' from both ends of the path, so the trailing slash still reaches
            // the login answer.
            string json = await HttpHelper.Post(site + "api/login/login/", login, 5000, null, Encoding.UTF8, null);

            Assert.Contains("\"nickname\":\"李四\"", json);
        }

        [Fact]
        public void Http_UnreachableServer_ThrowsTimeoutAfterTheRetries()
        {
            // Nothing listens on the freed port, so every connection attempt is refused.
            string url = "http://127.0.0.1:" + FreePort() + "/";

            // Assert.Throws requires exactly System.Exception, not a subclass of it.
            Exception ex = Assert.Throws<Exception>(() => HttpHelper.PostHttpResponse(url, null, null));

            Assert.Equal("请求服务器超时!", ex.Message);
        }

        [Fact]
        public void Http_ServerError_ThrowsCannotConnectAfterTheRetries()
        {
            int port = FreePort();
            var failing = new HttpListener();
            failing.Prefixes.Add("http://127.0.0.1:" + port + "/");
            failing.Start();
            int requests = 0;
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = failing.GetContext(); } catch (Exception) { return; }
                    requests++;
                    // Every request gets 503 with an empty body.
                    context.Response.StatusCode = 503;
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            try
            {
                Exception ex = Assert.Throws<Exception>(() => HttpHelper.GetHttpResponse("http://127.0.0.1:" + port + "/", null, null, null));

                Assert.Equal("无法连接服务器，请稍后再试！", ex.Message);
                // Four requests are expected: the first try and three retries.
                Assert.Equal(4, requests);
            }
            finally
            {
                // The listener is closed in finally so that its thread's GetContext throws and the
                // thread returns even when an assertion fails.
                failing.Close();
            }
        }

        [Fact]
        public void Download_ReplacesTheFile()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string saved = Path.Combine(dir, "a.png");
            Directory.CreateDirectory(dir);
            // Writing "old" first lets the test see that Download replaces an existing file rather
            // than leaving it.
            File.WriteAllText(saved, "old");
            byte[] expected = File.ReadAllBytes(Path.Combine(folder, "avatar.png"));

            new DownloadHelper().Download(site + "avatar.png", dir, "a.png");

            // The download completes in the background: until then the file is missing or open.
            for (int i = 0; i < 100; i++)
            {
                // While the download is being written, reading the file can throw IOException. The
                // loop swallows it and keeps polling every 100 ms, ten seconds at most.
                try { if (File.ReadAllBytes(saved).SequenceEqual(expected)) break; } catch (IOException) { }
                Thread.Sleep(100);
            }
            Assert.Equal(expected, File.ReadAllBytes(saved));
            // If an assertion fails, the temporary directory is left in place.
            Directory.Delete(dir, true);
        }
    }
}

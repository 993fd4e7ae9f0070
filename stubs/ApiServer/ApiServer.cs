// Stand-in for the task-and-notice API server that SkyTaskClient.Https calls; the real server is
// not part of this project. It answers the four calls of DataRepository from users, events and
// notices held in memory, loaded from a JSON file, and serves the files beside that file (the
// avatars). Nothing is saved.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace SkyTaskClient.Stubs
{
    public class ApiServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly JavaScriptSerializer js = new JavaScriptSerializer();
        private readonly string folder;
        private readonly List<Dictionary<string, object>> users;
        private readonly List<Dictionary<string, object>> events;
        private readonly List<Dictionary<string, object>> notices;
        // token => username
        private readonly Dictionary<string, string> tokens = new Dictionary<string, string>();

        /// <summary>
        /// Arguments: the port, and optionally the data file (default: data.json beside the program).
        /// </summary>
        public static void Main(string[] args)
        {
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
            new ApiServer(int.Parse(args[0]), dataFile);
            Console.WriteLine("API stand-in listening on http://127.0.0.1:{0}/api/", args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public ApiServer(int port, string dataFile)
        {
            folder = Path.GetDirectoryName(Path.GetFullPath(dataFile));
            var data = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(dataFile, Encoding.UTF8));
            users = Table(data["users"]);
            events = Table(data["events"]);
            notices = Table(data["notices"]);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private static List<Dictionary<string, object>> Table(object rows)
        {
            return (rows as IEnumerable).Cast<Dictionary<string, object>>().ToList();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;//已停止
                }
                HttpListenerRequest request = context.Request;
                string path = request.Url.AbsolutePath.Trim('/');
                object answer = null;
                if (request.HttpMethod == "POST")
                {
                    using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        answer = Answer(path, HttpUtility.ParseQueryString(reader.ReadToEnd()), request.Url.GetLeftPart(UriPartial.Authority));
                    }
                }
                byte[] body = new byte[0];
                string file = Path.Combine(folder, Path.GetFileName(path));
                if (answer != null)
                {
                    context.Response.ContentType = "application/json; charset=utf-8";
                    body = Encoding.UTF8.GetBytes(js.Serialize(answer));
                }
                else if (request.HttpMethod == "GET" && File.Exists(file))
                {
                    body = File.ReadAllBytes(file);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// The answer to a POST, or null for a path that is not one of the API's.
        /// </summary>
        private object Answer(string path, NameValueCollection form, string site)
        {
            if (path == "api/login/login")
            {
                var user = users.FirstOrDefault(u => (string)u["username"] == form["username"] && (string)u["password"] == form["password"]);
                if (user == null)
                {
                    return Result(0, "用户名或密码错误", null);
                }
                string token = Guid.NewGuid().ToString("N");
                tokens[token] = (string)user["username"];
                var info = new Dictionary<string, object> { { "nickname", user["nickname"] }, { "token", token }, { "avatar", site + "/" + user["avatar"] }, { "cid", user["cid"] } };
                return Result(1, "", new Dictionary<string, object> { { "info", info } });
            }
            if (path != "api/userevent/getTodayEvent" && path != "api/user/getMsgList" && path != "api/user/readMsg")
            {
                return null;
            }
            string owner;
            if (!tokens.TryGetValue(form["token"] ?? "", out owner))
            {
                return Result(0, "token无效", null);
            }
            if (path == "api/userevent/getTodayEvent")
            {
                long time = long.Parse(form["time"]);
                var list = new Dictionary<string, object>();
                for (int level = 1; level <= 4; level++)
                {
                    list[level.ToString()] = events.Where(e => (string)e["owner"] == owner && (int)e["level"] == level
                        && Convert.ToInt64(e["start_time"]) <= time && time <= Convert.ToInt64(e["end_time"])).ToList();
                }
                return Result(1, "", new Dictionary<string, object> { { "list", list } });
            }
            var mine = notices.Where(n => (string)n["to"] == owner);
            if (path == "api/user/getMsgList")
            {
                var list = mine.Where(n => n["status"].ToString() == form["status"]).ToList();
                return Result(1, "", new Dictionary<string, object> { { "list", list } });
            }
            var notice = mine.FirstOrDefault(n => n["eid"].ToString() == form["eid"]);
            if (notice == null)
            {
                return Result(0, "没有该消息", null);
            }
            notice["status"] = 1;
            return Result(1, "", null);
        }

        private static Dictionary<string, object> Result(int status, string msg, object data)
        {
            return new Dictionary<string, object> { { "status", status }, { "error_code", status == 1 ? "0" : "1" }, { "msg", msg }, { "data", data } };
        }
    }
}

/*
 * Wraps a JSON web API: each public async method builds a form dictionary, posts it through
 * HttpHelper.PostHttpResponse to a path appended to WebUrl, reads the body as UTF-8 and
 * deserializes it with one shared JavaScriptSerializer into DataResult. The blocking work runs on
 * the thread pool through Task.Run, so callers can await it. An unparsable body or a Status of 0
 * makes a method return null. A WebException is logged and rethrown to the awaiting caller.
 * GetTaskList flattens four grouped lists into one, calling GetTaskInfo for each entry and tagging
 * it with its group number.
 */
using SkyTaskClient.Https.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SkyTaskClient.Https
{
    public class DataRepository
    {
        /// <summary>
        /// Endpoint paths are joined to this by plain concatenation, so it must end with a slash;
        /// being public static and writable, a change affects every later call.
        /// </summary>
        public static string WebUrl = "http://203.0.113.10/api/";

        /// <summary>
        /// Shared by all methods. Untyped JSON objects come back as Dictionary&lt;string,
        /// object&gt; and arrays as enumerables, which is why Data is cast that way below.
        /// </summary>
        private static JavaScriptSerializer js = new JavaScriptSerializer();

        /// <summary>
        /// Posts the credentials to the login endpoint and builds a User from Data.info. It yields
        /// null when the body does not parse or Status is 0; only WebException is caught, so other
        /// errors, such as a missing key, surface through the returned task.
        /// </summary>
        public async static Task<User> GetUserId(string userName, string password)
        {
            return await Task.Run(() =>
            {
                try
                {
                    User user = new User();
                    DataResult result = new DataResult();
                    var dict = new Dictionary<string, string>();
                    dict.Add("username", userName);
                    dict.Add("password", password);
                    HttpWebResponse response = HttpHelper.PostHttpResponse(WebUrl + "login/login/", null, dict);
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        string strResult = reader.ReadToEnd();

                        try
                        {
                            // A parse failure is logged and turned into a null result rather than
                            // an exception.
                            result = js.Deserialize<DataResult>(strResult);
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.Log(e);
                            return null;
                        }
                        // Status 0 also gives null, so the caller cannot tell a rejected login
                        // from an unreadable reply.
                        if (result.Status == 0)
                        {
                            return null;
                        }
                        var jobj = result.Data as Dictionary<string, object>;

                        // Expects Data.info to hold nickname, token, avatar and cid; cid goes
                        // through int.Parse, so a value of "12" or 12 both become 12.
                        Dictionary<string, object> userInfo = jobj["info"] as Dictionary<string, object>;
                        user.Nickname = userInfo["nickname"].ToString();
                        user.Token = userInfo["token"].ToString();
                        user.Avatar = userInfo["avatar"].ToString();
                        user.Cid = int.Parse(userInfo["cid"].ToString());
                        return user;
                    }
                }
                catch (System.Net.WebException ex)
                {
                    Logger.Instance.Log(ex);
                    // Rethrowing lets the exception reach the caller's await after it has been
                    // logged.
                    throw ex;
                }
            });
        }
   
        /// <summary>
        /// Posts token and time and returns the tasks of all four groups in one list, or null on an
        /// unparsable body or Status 0.
        /// </summary>
        public async static Task<List<TaskInfo>> GetTaskList(string token, string time)
        {
            return await Task.Run(() =>
            {
                try
                {
                    List<TaskInfo> taskInfos = new List<TaskInfo>();
                    DataResult result = new DataResult();
                    var dict = new Dictionary<string, string>();
                    dict.Add("token", token);
                    dict.Add("time", time);
                    HttpWebResponse response = HttpHelper.PostHttpResponse(WebUrl + "userevent/getTodayEvent", null, dict);
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        string strResult = reader.ReadToEnd();

                        try
                        {
                            result = js.Deserialize<DataResult>(strResult);
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.Log(e);
                            return null;
                        }
                        if (result.Status == 0)
                        {
                            return null;
                        }
                        var jtask = result.Data as Dictionary<string, object>;

                        // Here "list" is an object keyed "1" to "4", each key holding an array of
                        // task objects; every key must be present or the lookup throws.
                        Dictionary<string, object> task = jtask["list"] as Dictionary<string, object>;

                        // For example, {"1":[a,b],"2":[],"3":[c],"4":[]} produces a, b with Level
                        // 1 and then c with Level 3, in that order.
                        var list = (task["1"] as IEnumerable).Cast<object>().ToList();


                        Dictionary<string, object> taskInfo;
                        foreach (var item in list)
                        {
                            taskInfo = item as Dictionary<string, object>;
                            // The group key is passed as the level, since the task objects
                            // themselves are not read for it.
                            taskInfos.Add(GetTaskInfo(taskInfo, 1));
                        }

                        list = (task["2"] as IEnumerable).Cast<object>().ToList();
                        foreach (var item in list)
                        {
                            taskInfo = item as Dictionary<string, object>;
                            taskInfos.Add(GetTaskInfo(taskInfo, 2));
                        }

                        list = (task["3"] as IEnumerable).Cast<object>().ToList();

                        foreach (var item in list)
                        {
                            taskInfo = item as Dictionary<string, object>;
                            taskInfos.Add(GetTaskInfo(taskInfo, 3));
                        }

                        list = (task["4"] as IEnumerable).Cast<object>().ToList();
                        foreach (var item in list)
                        {
                            taskInfo = item as Dictionary<string, object>;
                            taskInfos.Add(GetTaskInfo(taskInfo, 4));
                        }
                        return taskInfos;
                    }
                }
                catch (System.Net.WebException ex)
                {
                    Logger.Instance.Log(ex);
                    throw ex;
                }
            });
        }

        //获取消息列表
        public async static Task<List<Notice>> GetMsgList(string token,string status)
        {
            // Posts token and status and maps each entry of Data.list, an array here unlike in
            // GetTaskList, to a Notice; returns null on an unparsable body or Status 0.
            return await Task.Run(() =>
            {
                try
                {
                    List<Notice> noticeList = new List<Notice>();
                    DataResult result = new DataResult();
                    var dict = new Dictionary<string, string>();
                    dict.Add("token", token);
                    dict.Add("status", status);
                    HttpWebResponse response = HttpHelper.PostHttpResponse(WebUrl + "user/getMsgList", null, dict);
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        string strResult = reader.ReadToEnd();

                        try
                        {
                            result = js.Deserialize<DataResult>(strResult);
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.Log(e);
                            return null;
                        }
                        if (result.Status == 0)
                        {
                            return null;
                        }
                        var jmsg = result.Data as Dictionary<string, object>;

                        var list = (jmsg["list"] as IEnumerable).Cast<object>().ToList();

                        Dictionary<string, object> notice;
                        Notice info;
                        foreach (var item in list)
                        {
                            notice = item as Dictionary<string, object>;
                            info = new Notice();
                            info.Eid = notice["eid"].ToString();
                            info.Avatar = notice["avatar"].ToString();
                            info.End_time = notice["end_time"].ToString();
                            info.Eventname = notice["eventname"].ToString();
                            info.Nickname = notice["nickname"].ToString();
                            // Only status and level are parsed to int; the other fields, including
                            // time and end_time, stay as text.
                            info.Status = int.Parse(notice["status"].ToString());
                            info.Level = int.Parse(notice["level"].ToString());
                            info.Time = notice["time"].ToString();
                            noticeList.Add(info);
                        }

                        return noticeList;
                    }
                }
                catch (System.Net.WebException ex)
                {
                    Logger.Instance.Log(ex);
                    throw ex;
                }
            });
        }

        /// <summary>
        /// Posts token and eid and hands back the whole DataResult without checking Status, so the
        /// caller must inspect it; null comes only from a parse failure.
        /// </summary>
        public async static Task<DataResult> ReadMsgList(string token,string eid)
        {
            return await Task.Run(() =>
            {
                try
                {
                    DataResult result = new DataResult();
                    var dict = new Dictionary<string, string>();
                    dict.Add("token", token);
                    dict.Add("eid", eid);
                    HttpWebResponse response = HttpHelper.PostHttpResponse(WebUrl + "user/readMsg", null, dict);
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        string strResult = reader.ReadToEnd();

                        try
                        {
                            result = js.Deserialize<DataResult>(strResult);
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.Log(e);
                            return null;
                        }
                        return result;
                    }
                }
                catch (System.Net.WebException ex)
                {
                    Logger.Instance.Log(ex);
                    throw ex;
                }
            });
        }

        /// <summary>
        /// Builds a TaskInfo from one task dictionary. Each value goes through ToString and then
        /// Parse, so a field may arrive as a JSON number or as a numeric string: end_time 3600 or
        /// "3600" both become the long 3600. Level comes from the caller. A missing key or
        /// non-numeric text throws.
        /// </summary>
        public static TaskInfo GetTaskInfo(Dictionary<string, object> taskInfo, int level)
        {
            return new TaskInfo()
            {
                Beyond = taskInfo["beyond"].ToString(),//累计超时次数
                Eid = int.Parse(taskInfo["eid"].ToString()),
                End_task = long.Parse(taskInfo["end_task"].ToString()),
                End_time = long.Parse(taskInfo["end_time"].ToString()),
                Is_admin = int.Parse(taskInfo["is_admin"].ToString()),
                Is_edit = int.Parse(taskInfo["is_edit"].ToString()),
                Level = level,
                Name = taskInfo["name"].ToString(),
                Queue = int.Parse(taskInfo["queue"].ToString()),
                Start_task = long.Parse(taskInfo["start_task"].ToString()),
                Start_time = long.Parse(taskInfo["start_time"].ToString()),
                Status = int.Parse(taskInfo["status"].ToString()),
                Content = taskInfo["content"].ToString(),
            };
        }
    }
}

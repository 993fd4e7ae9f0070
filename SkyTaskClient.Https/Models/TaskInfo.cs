/*
 * Holds one task's fields and two read-only display properties. ContentStr wraps Content in a root
 * element, parses it as XML and returns the inner text of the first p element. It returns "暂无！"
 * when parsing fails or no p element exists. EndTimeStr treats End_time as Unix seconds and
 * formats it as a local yyyy-MM-dd date.
 */
using System;
using System.Xml;

namespace SkyTaskClient.Https.Models
{
    /// <summary>
    /// 任务信息Model
    /// </summary>
    public class TaskInfo
    {
        public int Level { get; set; }

        public int Eid { get; set; }

        public string Name { get; set; }

        public long Start_task { get; set; }

        public long End_task { get; set; }

        public long Start_time { get; set; }

        /// <summary>
        /// Unix seconds, as read by EndTimeStr.
        /// </summary>
        public long End_time { get; set; }

        public int Queue { get; set; }

        public string Beyond { get; set; }

        public int Is_edit { get; set; }

        public int Is_admin { get; set; }

        public string Content { get; set; }

        public int Status { get; set; }

        /// <summary>
        /// 去掉内容中的html标签
        /// </summary>
        public string ContentStr { get { try { XmlDocument document = new XmlDocument(); document.LoadXml("<root>" + this.Content + "</root>"); foreach (XmlNode node in document.SelectNodes("//p")) { return node.InnerText; } } catch { } return "暂无！"; } }

        /// <summary>
        /// 时间戳格式化为时间
        /// </summary>
        public string EndTimeStr { get { return TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1)).AddSeconds(this.End_time).ToString("yyyy-MM-dd"); } }

    }
}

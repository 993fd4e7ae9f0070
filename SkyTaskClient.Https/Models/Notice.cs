using System;

namespace SkyTaskClient.Https.Models
{
    public class Notice
    {
        public string Eid { get; set; }

        public string Avatar { get; set; }

        public string Nickname { get; set; }

        public string Eventname { get; set; }

        public string End_time { get; set; }

        public string Time { get; set; }

        public int Level { get; set; }

        public int Status { get; set; }

        /// <summary>
        /// End_time is read as Unix seconds. long.Parse throws on a null or non-numeric value. For
        /// example, 86400 gives the local date one day after the epoch.
        /// </summary>
        public string EndTimeStr { get { return TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1)).AddSeconds(long.Parse(this.End_time)).ToString("yyyy-MM-dd"); } }

        /// <summary>
        /// Display text that appends a fixed phrase to the nickname.
        /// </summary>
        public string NicknameStr { get { return this.Nickname + " 给你发布了任务"; } }
            
    }
}

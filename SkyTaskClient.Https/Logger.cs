/*
 * Appends timestamped text entries to a per-day log file in a "log" folder, through one shared
 * instance. Log(Exception) formats the message, inner exception, source and stack trace into one
 * text and passes it to Log(string), which opens, appends and closes the file on each call.
 */
using System;
using System.IO;
using System.Text;

namespace SkyTaskClient.Https
{
    /// <summary>
    /// 日志记录器(单例模式)
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        private Logger() { }

        /// <summary>
        /// 静态成员初始化
        /// </summary>
        private static readonly Logger instance = new Logger();

        /// <summary>
        /// 获取日志记录器对象
        /// </summary>
        public static Logger Instance { get { return instance; } }

        /// <summary>
        /// 写入错误日志
        /// </summary>
        /// <param name="message">错误描述信息</param>
        public void Log(string message)
        {
            // Built from the working directory at call time, so the folder moves if that directory
            // changes.
            string filepath = Environment.CurrentDirectory + @"\log\";//日志文件路径

            if (!Directory.Exists(filepath))
            { Directory.CreateDirectory(filepath); }

            // One file per local day, named in yyyyMMdd form; entries for that day are appended to
            // it.
            string filename = filepath + DateTime.Now.ToString("yyyyMMdd") + ".log";//日志文件名
            StringBuilder sb = new StringBuilder();
            // Each entry reads "yyyy-MM-dd HH:mm:ss ==> message" followed by a newline.
            sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.Append(" ==> ");
            sb.Append(message);
            sb.Append(Environment.NewLine);
            File.AppendAllText(filename, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// 写入异常日志
        /// </summary>
        /// <param name="exception">异常对象</param>
        public void Log(Exception exception)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("异常信息：{0}", exception.Message); sb.Append(Environment.NewLine);
            // A null InnerException is formatted as empty text.
            sb.AppendFormat("异常实例：{0}", exception.InnerException); sb.Append(Environment.NewLine);
            sb.AppendFormat("异常源：{0}", exception.Source); sb.Append(Environment.NewLine);
            sb.AppendFormat("异常调用堆栈：{0}", exception.StackTrace);
            Log(sb.ToString());
        }
    }
}

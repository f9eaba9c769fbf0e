/*
 * Appends one line to a log file for the current day, kept in the folder that the LogPath setting
 * in Web.config names. A type of 2 marks the line as an error, and any other value marks it as
 * information. The folder is created on every call when it does not exist yet.
 */
using System;
using System.Configuration;
using System.IO;
using System.Web.Hosting;
using COSystemLib.Base;

namespace COSystemLib
{
    public class Common
    {
        /// <summary>
        /// Serialises writers within the process, so concurrent AddLog calls do not collide on the
        /// same day's file.
        /// </summary>
        private static readonly object LogLock = new object();

        /// <summary>
        /// 写日志：在日志目录（Web.config LogPath）当天的文件里追加一行
        /// </summary>
        /// <param name="message">日志内容</param>
        /// <param name="type">1 信息，2 错误</param>
        public void AddLog(string message, int type = 1)
        {
            string folder = HostingEnvironment.MapPath(ConfigurationManager.AppSettings["LogPath"]);
            string line = DateTime.Now.ToDateTimeString() + (type == 2 ? " [错误] " : " [信息] ") + message + Environment.NewLine;
            lock (LogLock)
            {
                Directory.CreateDirectory(folder);
                // One file per day, named after the date, such as yyyy-MM-dd.log. Later calls on
                // the same day append to that file.
                File.AppendAllText(Path.Combine(folder, DateTime.Now.ToString("yyyy-MM-dd") + ".log"), line);
            }
        }
    }
}

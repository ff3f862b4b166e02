using System.Threading;
using System.IO;

namespace RootPaApp
{
    public class Log
    {
        static string tag = "RootPA C#";

        /// <summary>
        /// log a debug message
        /// </summary>
        /// <param name="msg"></param>
        public static void d(string msg)
        {
            OutputToLogFile(tag + " : " + msg);
        }


        /// <summary>
        /// log an error message
        /// </summary>
        /// <param name="msg"></param>
        public static void e(string msg)
        {
            OutputToLogFile(tag + " ERROR: " + msg);
        }

        /// <summary>
        /// creates log file, all logging calls goes here, to wrinte to log file.
        /// </summary>
        /// <param name="buf"></param>
        protected static void OutputToLogFile(string buf)
        {
            // A named system mutex serialises appends from every thread and process using this
            // name, so lines from concurrent writers do not interleave.
            using (Mutex logging = new Mutex(false, "RootPA_logging"))
            {
                logging.WaitOne();
                try
                {
                    // The file is opened and closed for each line, so each message is written out
                    // once the call returns.
                    using (StreamWriter w = File.AppendText("c:\\rootpaservice_log.txt"))
                    {
                        w.WriteLine(buf);
                    }
                }
                finally
                {
                    logging.ReleaseMutex();
                }
            }
        }
    }
}

/*
 * Writes timestamped lines to a log file in the launcher directory and collects problem messages
 * to send through the API. Before each append the file is trimmed to the line limit, and file
 * errors are swallowed so logging does not throw to callers. Report counts repeated messages in a
 * shared dictionary until SendMessages sends them as one report and clears it. ReportNow sends a
 * single message straight away.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CyneNex.Sources
{
    static class Logger
    {
        /// <summary>
        /// Maps each distinct message text to how many times Report has seen it since the last
        /// SendMessages.
        /// </summary>
        static Dictionary<string, int> Messages = new Dictionary<string, int>();
        const int LogLength = 100;
        private static string LogFileDirectory { get { return Config.LauncherDirectory; } }
        private static string LogFileName { get { return @"\launch4play.log"; } }

        public static void AddToLog(string message, MessageType messageType = MessageType.INFO)
        {
            try
            {
                CheckFile();
                using (StreamWriter addLogToFile = new StreamWriter(LogFileDirectory + LogFileName, true, Encoding.UTF8))
                {
                    // Each line carries the time, the launcher version, the message type name and
                    // the trimmed message.
                    addLogToFile.WriteLine("[{0:dd.MM.yyyy HH:mm:ss}][{1}][{2}] {3}", DateTime.Now.ToString(), Config.Version, messageType.ToString("g"), message.Trim());
                }
            }
            catch { }
        }

        public static void AddToLog(Exception e, string methodName) => AddToLog(e.Message + "; " + methodName, MessageType.ERROR);

        /// <summary>
        /// Counts rather than duplicates: reporting the same text three times stores it once with a
        /// count of 3.
        /// </summary>
        public static void Report(string message, MessageType messageType = MessageType.INFO, bool addToLog = true)
        {
            if (!Messages.ContainsKey(message))
                Messages.Add(message, 1);
            else
                Messages[message]++;
            if (addToLog)
                AddToLog(message, messageType);
        }

        public static void ReportNow(string message, MessageType messageType = MessageType.INFO, bool log = true)
        {
            if (log)
                AddToLog(message, messageType);
            if (Config.APIHandler != null)
            {
                Config.APIHandler.SendReport(message, "error");
            }
        }

        /// <summary>
        /// Builds text such as "context; WebException: message" and reports it as an error.
        /// </summary>
        public static void Report(Exception e, string message, bool addToLog = true) => Report(message + "; " + e.GetType().Name + ": " + e.Message, MessageType.ERROR, addToLog);

        private static void CheckFile()
        {
            try
            {
                if (!Directory.Exists(LogFileDirectory))
                    Directory.CreateDirectory(LogFileDirectory);
                if (!File.Exists(LogFileDirectory + LogFileName))
                    File.Create(LogFileDirectory + LogFileName).Close();
                List<string> strList = File.ReadAllLines(LogFileDirectory + LogFileName, Encoding.UTF8).ToList();
                // Trims the oldest lines so the file holds exactly LogLength lines after the next
                // append: with 150 lines, 51 are removed, leaving 99, and the append makes 100.
                if (strList.Count >= LogLength)
                {
                    strList.RemoveRange(0, strList.Count - LogLength + 1);
                    File.WriteAllLines(LogFileDirectory + LogFileName, strList, Encoding.UTF8);
                }
            }
            catch { }
        }

        public static void SendMessages()
        {
            if (Messages.Count == 0)
                return;
            // Each entry becomes one bullet line with its count in brackets. The dictionary is
            // cleared even when there is no API handler, so the messages are dropped in that case.
            string errorMessage = string.Format("Report from: {0};\r\n =======\r\n", Config.CurrentUser.Login);
            foreach (KeyValuePair<string, int> keyValuePair in Messages)
            {
                errorMessage += string.Format("• {0} [{1}];\r\n", keyValuePair.Key, keyValuePair.Value);
            }
            if (Config.APIHandler != null)
            {
                Config.APIHandler.SendReport(errorMessage, "error");
            }
            Messages.Clear();
        }
    }
}

/*
 * Checks how Logger.Report batches messages for the server and how ReportMessage compares entries.
 */
using CyneNex.Sources;
using System.IO;
using Xunit;

namespace CyneNex.Tests
{
    public class ReportTests : Fixture
    {
        [Fact]
        public void RepeatedReportsReachTheServerOnceWithTheirCount()
        {
            StartServer();
            LogIn();
            Logger.Report("Не удалось обновить файл: mods/a.jar");
            Logger.Report("Не удалось обновить файл: mods/a.jar");

            // Two identical reports collapse into one line with the count suffix [2], sent under
            // the logged-in login.
            Logger.SendMessages();

            string reports = File.ReadAllText(Data + "reports.txt");
            Assert.Contains("[error] Report from: player;", reports);
            Assert.Single(reports.Split('\n'), line => line.Contains("• Не удалось обновить файл: mods/a.jar [2];"));
        }

        [Fact]
        public void ReportMessagesWithoutTextCompare()
        {
            // A null text must compare without throwing: it differs from "a" but equals another
            // null of the same type.
            Assert.False(new ReportMessage(MessageType.ERROR, "a").Equals(new ReportMessage(MessageType.ERROR, null)));
            Assert.True(new ReportMessage(MessageType.ERROR, null).Equals(new ReportMessage(MessageType.ERROR, null)));
        }
    }
}

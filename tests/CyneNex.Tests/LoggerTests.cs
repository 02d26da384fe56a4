/*
 * Checks that Logger trims launch4play.log in the launcher directory to its newest hundred lines.
 */
using CyneNex.Sources;
using System.IO;
using Xunit;

namespace CyneNex.Tests
{
    public class LoggerTests : Fixture
    {
        [Fact]
        public void LogFileKeepsTheLastHundredLines()
        {
            for (int i = 0; i < 130; i++)
                Logger.AddToLog("line " + i, MessageType.WARNING);

            string[] lines = File.ReadAllLines(Config.LauncherDirectory + "launch4play.log");
            Assert.Equal(100, lines.Length);
            Assert.EndsWith("[WARNING] line 30", lines[0]);
            Assert.EndsWith("line 129", lines[99]);
        }
    }
}

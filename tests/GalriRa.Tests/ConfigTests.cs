/*
 * Tests of how ConfigManager's readConfig merges the systemCfg.properties file at Sheet.ConfigPath
 * with its defaults, plus tests of what RTDServer logs and whether it stops reconnecting once
 * terminated. The config tests write or delete that one shared file before each read, so they sit
 * in the "systemCfg" collection, which xUnit runs one test at a time. TopicTests never calls
 * Sheet.Start, so it needs no such collection.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using GalriRa;
using Xunit;

namespace GalriRa.Tests
{
    [Collection("systemCfg")]
    public class ConfigTests
    {
        /// <summary>
        /// The expected default list: Range(2049, 11) yields the 11 ports 2049 through 2059, held
        /// as strings.
        /// </summary>
        static readonly List<string> DefaultPorts = Enumerable.Range(2049, 11).Select(p => p.ToString()).ToList();

        static Dictionary<string, object> Read(string file)
        {
            // A null file stands for no file at all, so readConfig falls back on its defaults.
            if (file == null) File.Delete(Sheet.ConfigPath);
            else File.WriteAllText(Sheet.ConfigPath, file);
            return ConfigManager.getInstance().readConfig();
        }

        [Fact]
        public void FileValuesReplaceDefaults()
        {
            // The entry "x" is dropped because it is not a port, and spaces around entries are
            // trimmed. The line without '=' is ignored. "OnlyInFile" is left out because only keys
            // that already have defaults are kept.
            var configs = Read("RTDPorts = 3001, x, 3002\nno setting here\nRTDChangePortInterval=250\nOnlyInFile=1\nRTDLogEnabled=true\n");
            Assert.Equal(new List<string> { "3001", "3002" }, configs["RTDPorts"]);
            Assert.Equal("250", configs["RTDChangePortInterval"]);
            Assert.Equal("true", configs["RTDLogEnabled"]);
            Assert.False(configs.ContainsKey("OnlyInFile"));
        }

        [Fact]
        public void ALineWithASecondEqualsIsSkipped()
        {
            // The second '=' makes the whole RTDPorts line invalid, so the ports keep their
            // defaults while the lines around it are still read.
            var configs = Read("RTDChangePortInterval=250\nRTDPorts=3001=3002\nRTDLogEnabled=true\n");
            Assert.Equal("250", configs["RTDChangePortInterval"]);
            Assert.Equal(DefaultPorts, configs["RTDPorts"]);
            Assert.Equal("true", configs["RTDLogEnabled"]);
        }

        [Theory]
        [InlineData("RTDPorts=x, y\n")]
        [InlineData(null)]
        public void DefaultsStandWhereTheFileGivesNoValue(string file)
        {
            // Neither case supplies a usable port, so every setting keeps its default: ports 2049
            // to 2059, an interval of 1000 and logging off.
            var configs = Read(file);
            Assert.Equal(DefaultPorts, configs["RTDPorts"]);
            Assert.Equal("1000", configs["RTDChangePortInterval"]);
            Assert.Equal("false", configs["RTDLogEnabled"]);
        }

        [Fact]
        public void ServerStartLogsInfoOnlyWhenEnabledAndServerTerminateStopsTheDispatcher()
        {
            // The log file that RTDServer writes, next to its assembly.
            string log = Path.Combine(Path.GetDirectoryName(typeof(RTDServer).Assembly.Location), "log.txt");
            using (var sheet = new Sheet())
            {
                // Nothing listens on this port, so each connection attempt logs an ERROR line.
                File.Delete(log);
                // Logging is off here, so only ERROR lines should reach the file.
                sheet.Start(2039);
                Assert.True(sheet.Until(() => File.Exists(log) && File.ReadAllText(log).Contains("[ERROR]")));
                Assert.DoesNotContain("[INFO]", File.ReadAllText(log));
                Assert.DoesNotContain("[LOG]", File.ReadAllText(log));
            }
            using (var sheet = new Sheet())
            {
                // With logging on, INFO and LOG lines should appear as well.
                sheet.Start(2039, true);
                Assert.True(sheet.Until(() => File.ReadAllText(log).Contains("Try open socket")));
                // A new socket, such as each reconnect makes, is not opened once the server has ended.
                sheet.Server.createWebsocket();
            }
            // Gives any late reconnect time to write before the log is read after the second
            // sheet's ServerTerminate.
            Thread.Sleep(300);
            string text = File.ReadAllText(log);
            Assert.Contains("[INFO] Finish Load configs", text);
            Assert.Contains("[LOG] Create web socket client", text);
            Assert.DoesNotContain("Try open socket", text.Substring(text.LastIndexOf("RTD Server terminated")));
        }
    }

    public class TopicTests
    {
        [Fact]
        public void AFieldIsRemovedWithItsLastTopic()
        {
            var codes = new CodeFieldStruct();
            codes.addFields(1, "last");
            codes.addFields(2, "last");
            // Topic 2 still holds "last", so removing topic 1 frees no field and returns "".
            Assert.Equal("", codes.RemoveField(1));
            Assert.Equal("last", codes.RemoveField(2));
        }

        [Fact]
        public void QuoteTopicsNeedASymbolAndAField()
        {
            var sheet = new Sheet();
            // None of these is exactly one symbol plus one non-empty field.
            foreach (var args in new[] { new string[0], new[] { "0700.HK" }, new[] { "0700.HK", "last", "bid" }, new[] { "0700.HK", "" } })
            {
                // Each malformed topic gets the same COM error value.
                Assert.Equal(unchecked((int)0x800A07DF), ((ErrorWrapper)sheet.Connect(1, args)).ErrorCode);
            }
            // The state topic matches without regard to case and reads Disconnected before any
            // server start.
            Assert.Equal("Disconnected", sheet.Connect(2, "sTaTe"));
        }
    }
}

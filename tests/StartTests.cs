using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace PosServer.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartupConfigurationRanOnce()
        {
            string state = Environment.GetEnvironmentVariable("POS_STATE") ?? Path.Combine(Server.Root, ".run");
            Server.Get("version");
            Assert.Single(Regex.Matches(File.ReadAllText(Path.Combine(state, "fastcgi.log")), "Server starting"));
        }

        [Fact]
        public void VersionIsTheApps() => Assert.Equal("5.1.0", Server.Get("version"));

        [Fact]
        public void DateIsTodayAsAnInteger() => Assert.Equal(DateTime.Now.ToString("yyyyMMdd"), Server.Get("date"));

        [Fact]
        public void ImportDataFollowsTheDbSetting() => Assert.Equal("TRUE", Server.Get("enableimportdata"));
    }
}

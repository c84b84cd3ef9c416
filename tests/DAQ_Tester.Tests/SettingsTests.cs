/*
 * Checks that the window fills its boxes from config.ini in the working directory and writes the
 * file back when it closes. A seven-line file must round-trip with only the edited line changed,
 * and a file with the wrong line count must be replaced by defaults plus the typed values.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace DAQ_Tester.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void BoxesShowConfigIniAndClosingWritesItBack()
        {
            string[] config = { "Timeout=1500", "RemoteIP=127.0.0.1", "LocalIP=127.0.0.1", "StartCmd=GO 1", "StopCmd=GO 0", "DaqFile=a.daq", "ScriptFile=s.txt" };
            string dir;
            using (var host = new FormHost(config))
            {
                dir = host.Dir;
                Assert.Equal("1500", host.Text("txtTimeout"));
                Assert.Equal("GO 0", host.Text("txtStopDaqCommand"));
                Assert.Equal("s.txt", host.Text("txtFileName"));
                host.SetText("txtRemoteIP", "127.0.0.2");
            }
            config[1] = "RemoteIP=127.0.0.2";
            Assert.Equal(config, File.ReadAllLines(Path.Combine(dir, "config.ini")));

            // A config.ini with a wrong line count gives the defaults and is written whole.
            using (var host = new FormHost(config[0]))
            {
                dir = host.Dir;
                host.SetText("txtRemoteIP", "127.0.0.2");
                host.SetText("txtLocalIP", "127.0.0.1");
            }
            string[] lines = File.ReadAllLines(Path.Combine(dir, "config.ini"));
            // Timeout comes back as 1000, not the given 1500, while the typed IPs replace the
            // defaults.
            Assert.Equal(new[] { "Timeout=1000", "RemoteIP=127.0.0.2", "LocalIP=127.0.0.1", "StartCmd=UT1_EnReadout 1" }, lines.Take(4));
            Assert.Equal(7, lines.Length);
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DAQ_Tester.Tests
{
    /// <summary>
    /// The jobs that talk to the controller, with the stand-in as the board on 127.0.0.1.
    /// </summary>
    public class ControllerJobsTests
    {
        /// <summary>
        /// Opens the window with the config.ini that ships and clicks Connect; the caption turning
        /// to "Disconnect" is taken as proof that the connection succeeded, and the caller disposes
        /// the host.
        /// </summary>
        private static FormHost Connected()
        {
            var host = new FormHost();
            host.Click("butConnect");
            Assert.Equal("Disconnect", host.Text("butConnect"));
            return host;
        }

        [Fact]
        public void ConnectThenDisconnect()
        {
            using (var host = Connected())
            {
                Assert.True(host.On(() => host.Form.Controls["butStartFileDAQ"].Enabled));
                host.Click("butConnect");
                Assert.Equal("Connect", host.Text("butConnect"));
                Assert.False(host.On(() => host.Form.Controls["butSend"].Enabled));
                // Disconnecting is expected to send COM_DaqDisconnect, which the window logs.
                host.WaitFor("txtLog", "COM_DaqDisconnect");
            }
        }

        [Fact]
        public void SendShowsTheReply()
        {
            using (var host = Connected())
            {
                host.SetText("txtSend", "UT1_EnReadout 0");
                host.Click("butSend");
                // Both the command that was sent and the board's "[END]" reply must reach the log.
                host.WaitFor("txtLog", "UT1_EnReadout 0");
                host.WaitFor("txtLog", "[END]");
            }
        }

        [Fact]
        public void HelpShowsTheCommandList()
        {
            using (var host = Connected())
            {
                host.Click("butHelp");
                host.WaitFor("txtLog", "UT1_EnReadout 1");
                host.WaitFor("txtLog", "[END]");
            }
        }

        [Fact]
        public void AnUnknownCommandIsAnError()
        {
            // No FormHost is made here, so the board has to be started explicitly before the
            // client connects.
            FormHost.StartBoard();
            var client = new CIClient();
            client.Connect("127.0.0.1", "127.0.0.1");
            try
            {
                Assert.False(client.Send("bogus", 1));
                Assert.True(client.Send("help", 1));
            }
            finally
            {
                client.Disconnect();
            }
        }

        /// <summary>
        /// Each 4-byte word must equal its own index, so bytes 8 to 11 must read 2; this passes
        /// only if the file holds one acquisition from its first word, with no word lost or
        /// repeated.
        /// </summary>
        private static byte[] AssertFileHoldsTheStream(string x_dir)
        {
            byte[] data = File.ReadAllBytes(Path.Combine(x_dir, "test.daq"));
            Assert.True(data.Length > 0);
            for (int i = 0; i < data.Length; i += 4)
                Assert.Equal((uint)(i / 4), BitConverter.ToUInt32(data, i));
            return data;
        }

        /// <summary>
        /// The word count box must equal the file length over 4, so a 4096-byte file must show
        /// "1024".
        /// </summary>
        private static void AssertFileMatchesCount(FormHost host)
        {
            byte[] data = AssertFileHoldsTheStream(host.Dir);
            Assert.Equal((data.Length / 4).ToString(), host.Text("txtDAQFileNbWord"));
        }

        [Fact]
        public void StartStopDaqWritesTheStreamToTheFile()
        {
            using (var host = Connected())
            {
                host.Click("butStartFileDAQ");
                Assert.Equal("Stop DAQ", host.Text("butStartFileDAQ"));
                // Clicking Run during the acquisition must leave it going.
                host.Click("butRun");
                Assert.Equal("Stop DAQ", host.Text("butStartFileDAQ"));
                Thread.Sleep(1500);
                Assert.NotEqual("", host.Text("txtDAQFileNbWord"));
                host.Click("butStartFileDAQ");
                Assert.Equal("DAQ stopped...", host.Text("txtMessage"));
                string log = host.Text("txtLog");
                // The stop command must reach the board, and be logged, before the stopped line.
                Assert.True(log.IndexOf("UT1_EnReadout 0") < log.IndexOf("**** DAQ stopped"), log);
                AssertFileMatchesCount(host);
            }
        }

        [Fact]
        public void DaqTimeoutEndsTheAcquisitionAndTheNextOneStopsWhole()
        {
            using (var host = Connected())
            {
                host.Click("butStartFileDAQ");
                Thread.Sleep(500);
                // Stopping readout by hand leaves the data socket open but silent, so the
                // acquisition can only end by its timeout.
                host.SetText("txtSend", "UT1_EnReadout 0");
                host.Click("butSend");
                host.WaitFor("txtMessage", "Timeout");
                host.WaitFor("butStartFileDAQ", "Start DAQ");
                long words = new FileInfo(Path.Combine(host.Dir, "test.daq")).Length / 4;
                // The timeout message must quote the word count of the file as written.
                Assert.Equal($"RX Filename DAQ Timeout ({words} word32)", host.Text("txtMessage"));

                // A second acquisition, started and stopped with the button, must overwrite the
                // file with its own stream from word 0.
                host.Click("butStartFileDAQ");
                Thread.Sleep(500);
                host.Click("butStartFileDAQ");
                AssertFileMatchesCount(host);

                // The board drops the data connection: it closes it when another data client connects.
                host.Click("butStartFileDAQ");
                Thread.Sleep(500);
                new TcpClient("127.0.0.1", 50001).Close();
                host.WaitFor("txtMessage", "Timeout");
                AssertFileMatchesCount(host);
            }
        }

        [Fact]
        public void ADaqFileThatCannotBeOpenedIsReportedAtStopAndTheStopCanBeRetried()
        {
            using (var host = Connected())
            {
                // A file that can't be opened, then one that can't be written.
                foreach (string file in new[] { Path.Combine("missing", "test.daq"), "/dev/full" })
                {
                    // The first path is in a directory that doesn't exist; /dev/full opens but
                    // refuses every write.
                    host.SetText("txtDAQFileName", file);
                    host.Click("butStartFileDAQ");
                    Thread.Sleep(500);
                    // The failure is expected only at stop, in an "Error" message box; afterwards
                    // the button stays enabled and a second click completes the stop.
                    host.ClickToError("butStartFileDAQ");
                    Assert.True(host.On(() => host.Form.Controls["butStartFileDAQ"].Enabled));
                    host.Click("butStartFileDAQ");
                    Assert.Equal("DAQ stopped...", host.Text("txtMessage"));
                }
            }
        }

        [Fact]
        public void ClosingTheWindowDuringAnAcquisitionOrAScriptEndsCleanly()
        {
            string dir;
            using (var host = Connected())
            {
                dir = host.Dir;
                host.Click("butStartFileDAQ");
                Thread.Sleep(500);
            }
            // Disposing closed the window mid-acquisition; after a short wait the file must still
            // hold a whole stream.
            Thread.Sleep(500);
            AssertFileHoldsTheStream(dir);

            // The board's UDP log shows the commands in the order they arrived.
            using (var boardLog = new UdpClient(new IPEndPoint(IPAddress.Loopback, 50005)))
            {
                // The UDP socket is bound before this window connects and after the first one
                // closed, so it receives only this session's datagrams.
                using (var host = Connected())
                {
                    // The first line also ends the stream that the closed acquisition left on.
                    File.WriteAllLines(Path.Combine(host.Dir, "script.txt"), new[] { "UT1_EnReadout 0", "Delay 500", "help" });
                    host.Click("butRun");
                    host.WaitFor("txtLog", "Delay 500");
                }
                // With a 5 s receive timeout, a missing datagram makes Receive throw instead of
                // hanging the test.
                boardLog.Client.ReceiveTimeout = 5000;
                IPEndPoint from = null;
                string line, lines = "";
                do
                    lines += line = Encoding.ASCII.GetString(boardLog.Receive(ref from));
                while (!line.Contains("COM_DaqDisconnect"));
                // There is no help line: closing the window during the delay ends the script
                // before it, and an empty command reaches the board before COM_DaqDisconnect.
                Assert.Equal("Command 'UT1_EnReadout 0' done\r\nCommand '' done\r\nCommand 'COM_DaqDisconnect' done\r\n", lines);
            }
        }

        [Fact]
        public void ScriptRunLogsEachLineAndEnds()
        {
            using (var host = Connected())
            {
                File.WriteAllLines(Path.Combine(host.Dir, "script.txt"), new[] { "// first", "Delay 300", "UT1_EnReadout 0", "help" });
                host.Click("butRun");
                host.WaitFor("txtLog", "**** End of Script 'script.txt'");
                host.WaitFor("butStartFileDAQ", "Start DAQ");
                string log = host.Text("txtLog");
                // Any text that is missing gives -1; since the first position is checked to be
                // found, a -1 later on breaks the strictly rising order, so every line must be
                // logged, in script order.
                int[] at = new[] { "// first", "Delay 300", "UT1_EnReadout 0", "COM_DaqDisconnect", "End of Script" }.Select(x => log.IndexOf(x)).ToArray();
                Assert.True(at[0] >= 0 && at.Zip(at.Skip(1), (a, b) => a < b).All(x => x), log);
            }
        }

        [Fact]
        public void ScriptStopsAtTheLineOfAnErrorReply()
        {
            using (var host = Connected())
            {
                File.WriteAllLines(Path.Combine(host.Dir, "script.txt"), new[] { "UT1_EnReadout 0", "bogus", "help" });
                host.Click("butRun");
                host.WaitFor("txtLog", "**** ERR: OCB Error Return Stop on line 2 in 'script.txt'");
                host.WaitFor("butStartFileDAQ", "Start DAQ");
                string log = host.Text("txtLog");
                Assert.DoesNotContain("COM_DaqDisconnect", log);
                Assert.DoesNotContain("End of Script", log);

                // Holding the script open with no sharing makes the run's read fail, and the
                // failure is expected to be logged as a run thread exception.
                using (File.Open(Path.Combine(host.Dir, "script.txt"), FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    host.Click("butRun");
                    host.WaitFor("txtLog", "**** ERR: CI Run Thread exception");
                    host.WaitFor("butStartFileDAQ", "Start DAQ");
                }
                Assert.DoesNotContain("End of Script", host.Text("txtLog"));
            }
        }

        [Fact]
        public void RunDuringADelayAbortsTheScriptAlsoAfterARunThatEnded()
        {
            using (var host = Connected())
            {
                string script = Path.Combine(host.Dir, "script.txt");
                File.WriteAllLines(script, new[] { "UT1_EnReadout 0" });
                host.Click("butRun");
                // This first run must end normally, so the abort below is checked on a run that
                // follows a finished one.
                host.WaitFor("txtLog", "End of Script");
                host.WaitFor("butStartFileDAQ", "Start DAQ");

                File.WriteAllLines(script, new[] { "UT1_EnReadout 0", "Delay 3000", "help" });
                host.Click("butRun");
                host.WaitFor("txtLog", "Delay 3000");
                // Clicking Run while the 3000 ms delay is in progress must abort the script
                // without sending the disconnect.
                host.Click("butRun");
                host.WaitFor("txtLog", "**** User Abort Script 'script.txt'");
                host.WaitFor("butStartFileDAQ", "Start DAQ");
                Assert.DoesNotContain("COM_DaqDisconnect", host.Text("txtLog"));
            }
        }

        [Fact]
        public void AMissingScriptFileIsRefused()
        {
            // The exact message text is compared.
            var e = Assert.Throws<Exception>(() => new CIClient().StartCIRun(Path.Combine(Path.GetTempPath(), "missing-script.txt"), 100));
            Assert.Equal("CI CLient Run File doesn't exist", e.Message);
        }

        [Fact]
        public void UdpLoggerShowsTheBoardsLogAndOpensAgain()
        {
            using (var host = Connected())
            {
                // Opening the logger twice checks that it opens again after being closed.
                for (int round = 0; round < 2; round++)
                {
                    host.Click("butUdpLogger");
                    Form logger = host.On(() => Application.OpenForms.OfType<UdpLogger>().Single());
                    host.Click("butHelp");
                    host.WaitFor("txtLog", "Command 'help' done", logger);
                    // Each log line is expected to carry a time prefix, such as "15:07: " before
                    // the text.
                    Assert.Matches(@"\d:\d\d: Command 'help' done", host.Text("txtLog", logger));
                    host.On(() => { logger.Close(); return 0; });
                }

                // A datagram that comes before the window is shown.
                Form early = host.On(() => new UdpLogger("127.0.0.1", "127.0.0.1", 50005));
                using (var board = new UdpClient())
                    board.Send(new byte[] { (byte)'x', 10 }, 2, "127.0.0.1", 50005);
                host.WaitFor("txtLog", ": x", early);
                host.On(() => { early.Show(); early.Close(); return 0; });
            }
        }
    }
}

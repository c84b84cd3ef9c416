/*
 * Runs a TCP text-command session with a controller on port 50000, and can play a script of
 * commands from a file on a background thread. Send writes each command as ASCII text ending in
 * CRLF, then Flush reads replies until an "[END]" marker or a stretch of silence, and treats a
 * reply line starting with "[ERC" as failure. Connect must succeed before sending or starting a
 * run, and Disconnect sends a final command before closing. The run thread logs comment lines,
 * waits on Delay lines and sends each remaining line, keeping a minimum gap between commands.
 * StopCIRun sets a flag the thread checks after each line, then waits on an AutoResetEvent that
 * the thread sets as its last step, so OnLog and OnRunEnd may fire on the run thread.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace DAQ_Tester
{
    public class CIClient
    {
        public Action<string> OnLog;
        public Action OnRunEnd;
        /// <summary>
        /// Each Receive reads at most this many bytes, so a long reply can arrive over several
        /// reads of Flush.
        /// </summary>
        private const int _BUFF_SIZE = 1472;
        private const ushort _REMOTEPORT_CI = 50000;
        private Socket m_socketCI;
        private IPAddress m_remoteIP;
        private Thread m_thread;
        AutoResetEvent m_event;
        private byte[] m_rxBuffer;
        private bool m_stop;
        private string m_filename;
        /// <summary>
        /// Minimum milliseconds between commands in a run, and also the lower bound applied to each
        /// Delay line.
        /// </summary>
        private int m_delayBetweenCmd;

        public bool IsConnected { get; private set; }

        public CIClient()
        {
            m_rxBuffer = new byte[_BUFF_SIZE];
            m_event = new AutoResetEvent(false);
        }

        public void Connect(string x_remoteIP, string x_localIP)
        {
            // controller remote IP
            string[] remoteIP = x_remoteIP.Split('.');
            byte[] ip = new byte[remoteIP.Length];
            for (byte i = 0; i < remoteIP.Length; i++)
            {
                if (!byte.TryParse(remoteIP[i], out ip[i]))
                    throw new ArgumentException("CI Client Remote IP address is invalid (wrong byte)");
            }
            m_remoteIP = new IPAddress(ip);

            // open socket (TCP) for CI command
            try
            {
                m_socketCI = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                m_socketCI.Connect(new IPEndPoint(m_remoteIP, _REMOTEPORT_CI));
                IsConnected = true;
            }
            catch (Exception e)
            {
                // Socket failures are rethrown as a plain Exception carrying the message, so
                // IsConnected stays unchanged on failure.
                m_socketCI?.Close();
                throw new Exception("CI Client TCP connect failed from exception (" + e.Message + ")");
            }
        }

        public void Disconnect()
        {
            try
            {
                if (IsConnected)
                {
                    // A loop of 1 makes Flush stop after one 200 ms read with no data, unless
                    // replies keep arriving.
                    Send("COM_DaqDisconnect", 1);
                    m_socketCI?.Close();
                    IsConnected = false;
                }
            }
            catch (Exception e)
            {
                throw new Exception("CI CLient TCP disconnect failed from exception (" + e.Message + ")");
            }
        }

        /// <summary>
        /// Returns false only when the socket send fails or Flush sees an "[ERC" line; the default
        /// loop of 20 allows about 4 s of silence.
        /// </summary>
        public bool Send(string x_command, ushort x_loop = 20)
        {
            // Adds \r\n to the string
            x_command += "\r\n";
            OnLog?.Invoke(x_command);

            // Encodes the string
            byte[] byteTemp;
            try
            {
                byteTemp = System.Text.Encoding.ASCII.GetBytes(x_command);
                m_socketCI.Send(byteTemp);
            }
            catch (SocketException)
            {
                OnLog?.Invoke("CI CLient TCP Send Timeout Error");
                return false;
            }

            return Flush(x_loop);
        }

        /// <summary>
        /// The counter is refilled to x_loop on each read with data, and drops by one on each
        /// timeout or zero-byte read. With x_loop 20 and no reply at all, 20 reads time out at 200
        /// ms each, about 4 s, and true is returned. Once "[END]" is seen the counter is set to 1,
        /// so the loop ends at the next silent read.
        /// </summary>
        public bool Flush(int x_loop)
        {
            m_socketCI.ReceiveTimeout = 200;
            int cnt = x_loop;
            bool ret = true;
            int numbytes = 0;
            bool endSeen = false;
            do
            {
                try
                {
                    numbytes = m_socketCI.Receive(m_rxBuffer);
                }
                catch (SocketException)
                {
                    numbytes = 0;
                }

                if (numbytes > 0)
                {
                    string results = System.Text.Encoding.UTF8.GetString(m_rxBuffer, 0, numbytes);
                    string[] lines = results.Split('\n');
                    OnLog?.Invoke(results);
                    // Both the last and second-to-last pieces are checked, because a reply ending
                    // in "\n" leaves an empty final piece: "OK\r\n[ERC 3]\r\n" splits to "OK\r",
                    // "[ERC 3]\r" and "". Once ret is false it stays false for this call.
                    if (lines.Length >= 2 && lines[lines.Length - 2].StartsWith("[ERC"))
                        ret = false;
                    if (lines.Length >= 1 && lines[lines.Length - 1].StartsWith("[ERC"))
                        ret = false;

                    if (lines.Length >= 2 && lines[lines.Length - 2].Contains("[END]"))
                        endSeen = true;
                    else if (lines.Length >= 1 && lines[lines.Length - 1].Contains("[END]"))
                        endSeen = true;
                    cnt = endSeen ? 1 : x_loop;
                }
                else
                {
                    cnt--;
                }
            } while (cnt > 0);

            return ret;
        }

        #region CS Generic code

        public void StartCIRun(string x_filename, int x_delayBetweenCmd)
        {
            m_delayBetweenCmd = x_delayBetweenCmd;

            if (!File.Exists(x_filename))
                throw new Exception("CI CLient Run File doesn't exist");

            if (IsConnected)
            {
                //run thread not started or not alive
                if (m_thread == null || !m_thread.IsAlive)
                {
                    // A new run needs a live connection and no thread still alive; otherwise an
                    // exception is thrown and the current run is left untouched.
                    m_thread = null;
                    m_filename = x_filename;
                    // A run that ended by itself left the event set; a stop must wait for this run.
                    m_event.Reset();

                    //start run thread
                    m_thread = new Thread(() => RunThreadCIRun())
                    {
                        Priority = ThreadPriority.AboveNormal,
                        Name = "CIRun_Thread"
                    };
                    m_thread.Start();
                    // The yield gives the new thread a chance to start before the caller
                    // continues.
                    Thread.Yield();
                }
                else
                    throw new Exception("CI CLient Run Thread is still running");
            }
            else
                throw new Exception("CI Client socket is not connected");
        }

        /// <summary>
        /// Returns false when no run thread was ever started. The thread checks m_stop only after
        /// finishing a line, so this call blocks until the current Send or Delay completes and the
        /// thread has sent its final command.
        /// </summary>
        public bool StopCIRun()
        {
            bool result = false;
            try
            {
                if (m_thread != null)
                {
                    m_stop = true;

                    //ask thread to stop
                    m_event.WaitOne();
                    m_thread.Abort();
                    m_thread.Join();
                    result = true;
                }
            }
            catch (Exception e)
            {
                throw new Exception("Stop CI Run Thread failed from exception (" + e.Message + ")");
            }

            return result;
        }

        private void RunThreadCIRun()
        {
            // The stop flag is cleared here at thread start, not in StartCIRun.
            m_stop = false;

            char[] delimiterChars = { ' ', '\t' };
            bool runDelay = true;
            bool errorStop = false;
            bool userStop = false;
            OnLog?.Invoke("\r\n**** Started Script '" + m_filename + "' ****\r\n");

            try
            {
                // Read inside the try, so an unreadable file ends the run like any other error.
                string[] commands = File.ReadAllLines(m_filename);
                for (int l = 0; l < commands.Length; l++)
                {
                    // Only leading spaces and tabs are trimmed, so trailing text stays part of the
                    // command sent.
                    string command = commands[l].TrimStart(delimiterChars);

                    if (command.StartsWith("//"))
                    {
                        OnLog?.Invoke(command + "\r\n");
                    }
                    else if (command.StartsWith("Delay"))
                    {
                        // "Delay 500" gives {"Delay","500"}; two spaces between the parts leave an
                        // empty second piece that then fails to parse.
                        string[] s = command.Split(delimiterChars);
                        if (s.Length < 2)
                        {
                            errorStop = true;
                            OnLog?.Invoke(string.Format("\r\n**** ERR: No Delay on line {0} in '{1}' ****", l + 1, m_filename));
                            break;
                        }

                        ushort delay = 0;
                        if (!ushort.TryParse(s[1], out delay))
                        {
                            errorStop = true;
                            OnLog?.Invoke(string.Format("\r\n**** ERR: Delay (ms) is invalid (wrong Uint16) on line {0} in '{1}' ****", l + 1, m_filename));
                            break;
                        }
                        // With a 100 ms gap setting, "Delay 50" still waits 100 ms.
                        if (delay < m_delayBetweenCmd)
                            delay = (ushort)m_delayBetweenCmd;

                        OnLog?.Invoke(command + "\r\n");
                        Task.Delay(delay).Wait();
                        // Setting runDelay skips the extra gap before the next command, since a
                        // delay has just been waited; it starts true so the first command is sent
                        // at once.
                        runDelay = true;
                    }
                    else
                    {
                        if (!runDelay)
                            Task.Delay(m_delayBetweenCmd).Wait();
                        if (!Send(command))
                        {
                            OnLog?.Invoke(string.Format("\r\n**** ERR: OCB Error Return Stop on line {0} in '{1}' ****\r\n", l + 1, m_filename));
                            errorStop = true;
                            break;
                        }
                        runDelay = false;
                    }

                    if (m_stop)
                    {
                        userStop = true;
                        break;
                    }
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception e)
            {
                errorStop = true;
                OnLog?.Invoke("\r\n**** ERR: CI Run Thread exception '" + e.Message + "' ****\r\n");
            }

            if (userStop)
                OnLog?.Invoke("\r\n**** User Abort Script '" + m_filename + "' ****\r\n");
            else if (!errorStop)
                OnLog?.Invoke("\r\n**** End of Script '" + m_filename + "' ****\r\n");

            // An empty command, sent as bare CRLF, and a short flush end the run on every path,
            // including errors and user stops.
            Send("", 1);
            OnRunEnd?.Invoke();

            // The event is set last, so StopCIRun returns only after OnRunEnd has run.
            m_event.Set();
        }
        #endregion

    }
}

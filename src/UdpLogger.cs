/*
 * Receives UDP datagrams on a local endpoint and appends those from one remote address,
 * ASCII-decoded and timestamped, to a read-only text box. The constructor builds the controls,
 * binds the socket through Connect and starts the receive thread with StartLog. The thread blocks
 * in Receive until m_stop is set and hands each append to the UI thread through Invoke. Closing
 * the form runs StopLog, which sets m_stop, closes the socket to break the blocked Receive, waits
 * briefly on m_event and then ends the thread.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace DAQ_Tester
{
    public class UdpLogger : Form
    {
        /// <summary>
        /// Only its Address is read; the receive loop drops datagrams from any other address.
        /// </summary>
        private IPEndPoint m_remoteEndPoint;
        private UdpClient m_udp;
        private Thread m_thread;
        /// <summary>
        /// Set by the receive thread as it exits; StopLog waits on it for up to 100 ms.
        /// </summary>
        private AutoResetEvent m_event;
        private bool m_stop;
        private TextBox txtLog;
        private Button butClearLog;
        private IContainer components = null;

        public bool IsConnected { get; private set; }
        public bool IsShown { get; private set; }

        public UdpLogger(string x_localIP, string x_remoteIP, ushort x_port)
        {
            InitializeComponent();
            // The receive thread appends through Invoke, which needs the window handle.
            CreateHandle();
            IsShown = false;
            // Connect must run first: it binds m_udp and creates m_event, which the thread uses.
            Connect(x_localIP, x_remoteIP, x_port);
            StartLog();
        }

        private void butClearLog_Click(object sender, EventArgs e)
        {
            txtLog.Text = "";
        }

        protected override void OnShown(EventArgs e)
        {
            IsShown = true;
            base.OnShown(e);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The thread is stopped before base closing runs, while the window handle its Invoke
            // calls need still exists.
            StopLog();
            IsShown = false;
            base.OnFormClosing(e);
        }

        public void Connect(string x_localIP, string x_remoteIP, ushort x_port)
        {
            string[] l_ipLocalParsed = x_localIP.Split('.');
            byte[] l_ipLocal = new byte[l_ipLocalParsed.Length];
            //Check the IP address: each byte is 0 to 255.
            for (byte e = 0; e < l_ipLocalParsed.Length; e++)
            {
                if (!byte.TryParse(l_ipLocalParsed[e], out l_ipLocal[e]))
                    throw new ArgumentException("UDP Logger Local IP address is invalid (wrong byte)");
            }
            var localIP = new IPAddress(l_ipLocal);
            string[] l_ipRemoteParsed = x_remoteIP.Split('.');
            byte[] l_ipRemote = new byte[l_ipRemoteParsed.Length];
            //Check the IP address: each byte is 0 to 255.
            for (byte e = 0; e < l_ipRemoteParsed.Length; e++)
            {
                if (!byte.TryParse(l_ipRemoteParsed[e], out l_ipRemote[e]))
                    throw new ArgumentException("UDP Logger Remote IP address is invalid (wrong byte)");
            }

            try
            {
                var localEndPoint = new IPEndPoint(localIP, x_port);

                // Only the remote address is known, not its port, so the receive loop filters
                // datagrams by address; connecting to port 0 fails on Windows.
                m_remoteEndPoint = new IPEndPoint(new IPAddress(l_ipRemote), 0);
                // Binding to a port already in use throws, and the error is wrapped below.
                m_udp = new UdpClient(localEndPoint);

            }
            catch (Exception ex)
            {
                throw new Exception("UDP Logger connect failed from exception (" + ex.Message + ")");
            }
            // Reached only after a successful bind, so a failed Connect leaves IsConnected and
            // m_event unchanged.
            IsConnected = true;
            m_event = new AutoResetEvent(false);
        }

        public void Disconnect()
        {
            try
            {
                if (IsConnected)
                {
                    // Closing the client makes a Receive blocked on the thread throw, which lets
                    // the loop recheck m_stop.
                    m_udp?.Close();
                    IsConnected = false;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("UDP Logger disconnect failed from exception (" + ex.Message + ")");
            }
        }

        public void StartLog()
        {
            // Logger must be connected
            if (IsConnected)
            {
                // Logger thread must not be running
                if ((m_thread == null) || (m_thread.IsAlive == false))
                {
                    // A restart after StopLog needs Connect again, since StopLog closed the socket
                    // and cleared IsConnected.
                    m_thread = null;
                    m_thread = new Thread(new ThreadStart(RunUdpLogger))
                    {
                        Priority = ThreadPriority.AboveNormal,
                        Name = "UdpLogger_Thread"
                    };
                    m_thread.Start();
                    Thread.Yield();
                }
                else throw new Exception("Thread UDP Logger is still running");
            }
            else throw new Exception("UDP Logger Socket is not connected");
        }

        public uint StopLog()
        {
            // Nothing changes ret, so every call that doesn't throw returns 0.
            uint ret = 0x00;
            try
            {
                if (m_thread != null)
                {
                    // Set before the socket closes, so that when the blocked Receive throws, the
                    // loop sees the flag and exits.
                    m_stop = true;
                    Disconnect();
                    // Wait for end of receive thread
                    m_event.WaitOne(100);
                    // If the thread hasn't signalled within 100 ms, Abort and Join end it anyway.
                    m_thread.Abort();
                    m_thread.Join();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Stop UDP Logger Thread failed from exception (" + ex.Message + ")");
            }

            return ret;
        }

        private void RunUdpLogger()
        {
            // Cleared at each start so that a restarted thread loops again.
            m_stop = false;
            try
            {
                while (!m_stop)
                {

                    try
                    {
                        // Rebuilt each pass because Receive overwrites it with the sender's
                        // address and port.
                        IPEndPoint remoteEndPoint = new IPEndPoint(m_remoteEndPoint.Address, 0);
                        Byte[] recv = m_udp.Receive(ref remoteEndPoint);
                        if (!remoteEndPoint.Address.Equals(m_remoteEndPoint.Address))
                            continue;
                        // No line break is added, so lines in the log come only from the sender's
                        // own data.
                        string l_returnData = Encoding.ASCII.GetString(recv);
                        // Invoke blocks this thread until the UI thread has appended the text.
                        this.Invoke((MethodInvoker)(() =>
                        {
                            txtLog.AppendText(DateTime.Now.ToString("G") + ": " + l_returnData);
                        }));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }

            // Signals StopLog that the loop has ended.
            m_event.Set();
        }

        protected override void Dispose(bool disposing)
        {
            // Nothing shown assigns components, so only base disposal runs.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.txtLog = new System.Windows.Forms.TextBox();
            this.butClearLog = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // txtLog 
            // 
            this.txtLog.AcceptsReturn = true;
            this.txtLog.Font = new System.Drawing.Font("Consolas", 8F);
            this.txtLog.Location = new System.Drawing.Point(12, 12);
            this.txtLog.Multiline = true;
            this.txtLog.Name = "txtLog";
            this.txtLog.ReadOnly = true;
            this.txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.txtLog.Size = new System.Drawing.Size(776, 399);
            this.txtLog.TabIndex = 13;
            // 
            // butClearLog 
            // 
            this.butClearLog.Location = new System.Drawing.Point(12, 417);
            this.butClearLog.Name = "butClearLog";
            this.butClearLog.Size = new System.Drawing.Size(95, 24);
            this.butClearLog.TabIndex = 15;
            this.butClearLog.Text = "Clear Log";
            this.butClearLog.UseVisualStyleBackColor = true;
            this.butClearLog.Click += new System.EventHandler(this.butClearLog_Click);
            // 
            // UdpLogger 
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Controls.Add(this.butClearLog);
            this.Controls.Add(this.txtLog);
            this.Name = "UdpLogger";
            this.Text = "UdpLogger";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}

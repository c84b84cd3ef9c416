using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DAQ_Tester
{
    /// <summary>
    /// Connects over TCP and streams received data into a file on a worker thread, publishing word
    /// count, elapsed time and transfer rates for polling from another thread.
    /// </summary>
    public class DAQClient
    {
        private Socket m_socketRX_DAQ;
        private IPAddress m_remoteIP;
        private Thread m_thread;
        private AutoResetEvent m_event;

        /// <summary>
        /// Size of one receive buffer; a single Receive returns at most this many bytes.
        /// </summary>
        private const int _BUFF_SIZE = 1472;
        private const ushort _REMOTEPORT_RX_DAQ = 50001;  //Client receives data from emitter
        private byte[] m_rxBuffer;
        private bool m_stop;
        private string m_DAQfilename;
        private Exception m_error;
        /// <summary>
        /// The recent rate is recomputed once every _AVERAGING + 1 loop passes, since the counter
        /// runs 0..4 before resetting.
        /// </summary>
        private const byte _AVERAGING = 4;

        /// <summary>
        /// Counts 4-byte words, not bytes; multiply by 4 for the byte total.
        /// </summary>
        public ulong RxCounterFileDAQ { get; private set; }
        public UInt32 XferRateFileDAQ { get; private set; }
        public UInt32 RealTimeXferRateFileDAQ { get; private set; }
        public UInt32 MaxXferRateFileDAQ { get; private set; }
        public TimeSpan ElapsedTimeFileDAQ { get; private set; }
        public Action OnTimeoutFileDAQ;
        public bool IsConnected { get; private set; }


        public DAQClient()
        {
            m_rxBuffer = new byte[_BUFF_SIZE];
            m_event = new AutoResetEvent(false);
        }
        public void Connect(string x_remoteIP, string x_localIP)
        {
            // Any count of dot-separated parts is accepted; IPAddress only takes 4 (IPv4) or 16
            // (IPv6) bytes, so other counts fail there, outside the try.
            string[] l_ipparsed = x_remoteIP.Split('.');
            byte[] l_ip = new byte[l_ipparsed.Length];


            //Check the IP address: each byte is 0 to 255.
            for (byte e = 0; e < l_ipparsed.Length; e++)
            {
                if (!byte.TryParse(l_ipparsed[e], out l_ip[e]))
                    throw new ArgumentException("DAQ Client Remote IP address is invalid (wrong byte)");
            }

            m_remoteIP = new IPAddress(l_ip);

            try
            {
                m_socketRX_DAQ = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                m_socketRX_DAQ.Connect(new IPEndPoint(m_remoteIP, _REMOTEPORT_RX_DAQ));
                IsConnected = true;
            }
            catch (Exception ex)
            {
                m_socketRX_DAQ?.Close();
                throw new Exception("DAQ Client TCP connect failed from exception (" + ex.Message + ")");
            }
        }

        public void Disconnect()
        {
            try
            {
                if (IsConnected)
                {
                    m_socketRX_DAQ?.Close();
                    IsConnected = false;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("DAQ Client TCP disconnect failed from exception (" + ex.Message + ")");
            }
        }

        /// <summary>
        /// The timeout is in milliseconds and is set on the socket before the connection check, so
        /// calling this before Connect fails on a null socket.
        /// </summary>
        public void StartFileDAQ(string x_filename, int x_timeout)
        {
            //Update Timeout for new DAQ measurement
            m_socketRX_DAQ.ReceiveTimeout = x_timeout;

            //Socket must be connected
            if (IsConnected)
            {
                //Listening thread must not be running
                if ((m_thread == null) || (m_thread.IsAlive == false))
                {
                    m_thread = null;
                    m_DAQfilename = x_filename;
                    // An acquisition that ended by its timeout left the event set; a stop must wait for
                    // this one.
                    m_event.Reset();
                    m_error = null;
                    // The file name is stored before the thread starts because the thread reads it
                    // from the field.
                    m_thread = new Thread(new ThreadStart(RunThreadRXFileDAQ))
                    {
                        Priority = ThreadPriority.AboveNormal,
                        Name = "RXFileDAQ_Thread"
                    };
                    m_thread.Start();
                    Thread.Yield();
                }
                else throw new Exception("Thread DAQ is still running");
            }
            else throw new Exception("Socket is not connected");
        }

        /// <summary>
        /// Waits without a timeout for the thread to signal completion, then throws the exception
        /// that ended the thread, if any. A second call does nothing.
        /// </summary>
        public void StopFileDAQ()
        {
            try
            {
                if (m_thread != null)
                {
                    m_stop = true;
                    m_event.WaitOne();
                    // Abort only runs after the thread has signalled, so it hits a thread that is
                    // already finishing.
                    m_thread.Abort();
                    m_thread.Join();
                    m_thread = null;
                    if (m_error != null)
                        throw m_error;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Stop DAQ Thread failed from exception (" + ex.Message + ")");
            }
        }

        /// <summary>
        /// Also ends by itself when a receive times out or fails: the timeout callback runs once
        /// and the loop stops.
        /// </summary>
        private void RunThreadRXFileDAQ()
        {
            ulong rxData_prev = 0;
            byte l_averagingCount = 0;
            DateTime l_avgTimeStart, l_TimeStart;
            int l_Length = 0;
            RxCounterFileDAQ = 0;
            m_stop = false;
            l_TimeStart = DateTime.Now;
            l_avgTimeStart = l_TimeStart;
            ElapsedTimeFileDAQ = TimeSpan.Zero;
            RealTimeXferRateFileDAQ = 0;
            XferRateFileDAQ = 0;
            MaxXferRateFileDAQ = 0;

            FileStream bf = null;
            try
            {
                bf = File.Open(m_DAQfilename, FileMode.Create, FileAccess.Write, FileShare.None);
                while (!m_stop)
                {
                    try
                    {
                        // Receive returns 0 once the remote side closes, which ends the loop
                        // like a failed receive.
                        l_Length = m_socketRX_DAQ.Receive(m_rxBuffer);
                        if (l_Length == 0)
                            throw new SocketException((int)SocketError.ConnectionReset);
                        bf.Write(m_rxBuffer, 0, l_Length);
                    }
                    catch (SocketException)
                    {
                        // A failed receive adds nothing to the count.
                        l_Length = 0;
                        if (!m_stop)
                        {
                            OnTimeoutFileDAQ?.Invoke();
                            m_stop = true;
                        }
                    }

                    // A length not divisible by 4 loses its trailing bytes from the count, e.g.
                    // 1471 bytes adds 367 words.
                    RxCounterFileDAQ += (uint)(l_Length/4);
                    ElapsedTimeFileDAQ = DateTime.Now - l_TimeStart;
                    // Bytes divided by milliseconds gives about KB/s, e.g. 4,000,000 bytes in 2000
                    // ms gives 2000.
                    XferRateFileDAQ = (uint)(RxCounterFileDAQ*4 / ElapsedTimeFileDAQ.TotalMilliseconds);    //1 ms -> Byte/ms == KByte/s
                    if (l_averagingCount == _AVERAGING)
                    {
                        TimeSpan l_avgElapsedTime = DateTime.Now - l_avgTimeStart;
                        // Rate over the last window only: bytes since the previous window divided
                        // by that window's milliseconds.
                        RealTimeXferRateFileDAQ = (uint)(((RxCounterFileDAQ*4)- rxData_prev) / l_avgElapsedTime.TotalMilliseconds);    //1 ms -> Byte/ms == KByte/s
                        l_avgTimeStart = DateTime.Now;
                        l_averagingCount = 0;
                        rxData_prev = RxCounterFileDAQ*4;
                    }
                    else l_averagingCount++;
                    // The peak follows the windowed rate, not the overall one, so it stays 0 until
                    // the first window completes.
                    if (MaxXferRateFileDAQ < RealTimeXferRateFileDAQ)
                        MaxXferRateFileDAQ = RealTimeXferRateFileDAQ;
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                try
                {
                    // After a failed write, closing fails again on the bytes still buffered.
                    bf?.Close();
                }
                catch (IOException)
                {
                }
                // Kept for StopFileDAQ, since an exception thrown on this thread would end the
                // process.
                m_error = new Exception("RX DAQ Thread exception (" + ex.Message + ")");
                m_event.Set();
                return;
            }
            bool l_receiveFinished = false;
            while (!l_receiveFinished)
            {
                try
                {
                    //Reduce timeout for last receive
                    m_socketRX_DAQ.ReceiveTimeout = 20;
                    l_Length = m_socketRX_DAQ.Receive(m_rxBuffer);
                    if (l_Length == 0)
                        l_receiveFinished = true;
                    else
                        bf.Write(m_rxBuffer, 0, l_Length);
                }
                // Closing the window during an acquisition disposes the socket under this thread.
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                {
                    l_receiveFinished = true;
                }
            }

            bf?.Close();
            // Signals StopFileDAQ; it is reached only when the main loop exits normally or by
            // abort.
            m_event.Set();
        }
    }
}

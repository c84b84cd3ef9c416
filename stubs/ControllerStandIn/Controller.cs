// Stand-in for the readout controller board, which can't be had here: a plain loopback
// replacement written from the tester's side of the protocol, not the board's firmware.
// TCP 50000 takes command lines ending in CRLF and answers each with "[END]", or with a last
// line starting "[ERC" for a command it doesn't know. TCP 50001 streams consecutive 32-bit
// counter words (little-endian, from 0 at each start command) while readout is on. Each command
// is also logged as a UDP text datagram to the command client's address, port 50005.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ControllerStandIn
{
    public class Controller
    {
        private const string _START_CMD = "UT1_EnReadout 1";
        private const string _STOP_CMD = "UT1_EnReadout 0";
        private const int _LOG_PORT = 50005;
        private static readonly string[] m_commands = { "help", _START_CMD, _STOP_CMD, "COM_DaqDisconnect" };
        private readonly IPAddress m_ip;
        private readonly TcpListener m_commandListener;
        private readonly TcpListener m_dataListener;
        private readonly object m_gate = new object();
        private Socket m_dataSocket;
        private bool m_streaming;
        private uint m_counter;

        public static void Main(string[] args)
        {
            var controller = new Controller(IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1"));
            Console.WriteLine("Controller stand-in on " + controller.m_ip + ": commands TCP 50000, data TCP 50001");
            Thread.Sleep(Timeout.Infinite);
        }

        public Controller(IPAddress x_ip)
        {
            m_ip = x_ip;
            m_commandListener = new TcpListener(x_ip, 50000);
            m_dataListener = new TcpListener(x_ip, 50001);
            m_commandListener.Start();
            m_dataListener.Start();
            Run(ServeCommands);
            Run(AcceptData);
            Run(StreamData);
        }

        private static void Run(ThreadStart x_body)
        {
            new Thread(x_body) { IsBackground = true }.Start();
        }

        // Each command client is served on a thread of its own.
        private void ServeCommands()
        {
            while (true)
            {
                TcpClient client = m_commandListener.AcceptTcpClient();
                Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient x_client)
        {
            try
            {
                using (x_client)
                using (var udp = new UdpClient(new IPEndPoint(m_ip, 0)))
                {
                    NetworkStream stream = x_client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    var logEndPoint = new IPEndPoint(((IPEndPoint)x_client.Client.RemoteEndPoint).Address, _LOG_PORT);
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        byte[] reply = Encoding.ASCII.GetBytes(Reply(line));
                        stream.Write(reply, 0, reply.Length);
                        byte[] log = Encoding.ASCII.GetBytes("Command '" + line + "' done\r\n");
                        udp.Send(log, log.Length, logEndPoint);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Command client dropped: " + e.Message);
            }
        }

        private string Reply(string x_line)
        {
            lock (m_gate)
            {
                if (x_line == "help")
                    return string.Join("\r\n", m_commands) + "\r\n[END]\r\n";
                if (x_line == _START_CMD)
                {
                    m_counter = 0;
                    m_streaming = true;
                }
                else if (x_line == _STOP_CMD)
                    m_streaming = false;
                else if (x_line != "COM_DaqDisconnect" && x_line != "")
                    return "[ERC 1] Unknown command '" + x_line + "'\r\n";
                return "[END]\r\n";
            }
        }

        // A new data client replaces the previous one.
        private void AcceptData()
        {
            while (true)
            {
                Socket socket = m_dataListener.AcceptSocket();
                lock (m_gate)
                {
                    m_dataSocket?.Close();
                    m_dataSocket = socket;
                }
            }
        }

        // While readout is on: a block of 256 counter words every 10 ms.
        private void StreamData()
        {
            byte[] block = new byte[1024];
            while (true)
            {
                Socket socket = null;
                lock (m_gate)
                {
                    if (m_streaming && m_dataSocket != null)
                    {
                        socket = m_dataSocket;
                        for (int i = 0; i < block.Length; i += 4)
                            BitConverter.GetBytes(m_counter++).CopyTo(block, i);
                    }
                }
                try
                {
                    socket?.Send(block);
                }
                catch (Exception)
                {
                    // the data client is gone; streaming goes on to the next one
                }
                Thread.Sleep(10);
            }
        }
    }
}

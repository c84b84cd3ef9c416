using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The program's ports are fixed, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DAQ_Tester.Tests
{
    /// <summary>
    /// Runs MainForm with its own message loop on a thread of its own, in a new temporary
    /// working directory, so that a frozen window fails a test instead of hanging it.
    /// </summary>
    sealed class FormHost : IDisposable
    {
        private static ControllerStandIn.Controller m_board;
        private const int _WAIT_MS = 10000;
        private readonly Thread m_thread;
        public readonly string Dir;
        public MainForm Form;

        /// <summary>Writes config.ini from the given lines, or copies the one that ships.</summary>
        public FormHost(params string[] x_config)
        {
            StartBoard();
            Dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Dir);
            if (x_config.Length > 0)
                File.WriteAllLines(Path.Combine(Dir, "config.ini"), x_config);
            else
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.ini"), Path.Combine(Dir, "config.ini"));
            Directory.SetCurrentDirectory(Dir);

            var shown = new ManualResetEventSlim();
            Exception error = null;
            m_thread = new Thread(() =>
            {
                try
                {
                    Form = new MainForm();
                    Form.Shown += (s, e) => shown.Set();
                    Application.Run(Form);
                }
                catch (Exception e)
                {
                    error = e;
                    shown.Set();
                }
            }) { IsBackground = true };
            m_thread.SetApartmentState(ApartmentState.STA);
            m_thread.Start();
            Assert.True(shown.Wait(_WAIT_MS), "the main window did not open");
            Assert.Null(error);
        }

        /// <summary>Starts the controller stand-in on 127.0.0.1, once for all tests.</summary>
        public static void StartBoard()
        {
            if (m_board == null)
                m_board = new ControllerStandIn.Controller(IPAddress.Loopback);
        }

        /// <summary>Runs x_action on the window's thread; fails when the window doesn't answer.</summary>
        public T On<T>(Func<T> x_action)
        {
            IAsyncResult result = Form.BeginInvoke(x_action);
            Assert.True(result.AsyncWaitHandle.WaitOne(_WAIT_MS), "the window froze");
            return (T)Form.EndInvoke(result);
        }

        public string Text(string x_control, Form x_form = null) => On(() => (x_form ?? Form).Controls[x_control].Text);

        public void SetText(string x_control, string x_text) => On(() => Form.Controls[x_control].Text = x_text);

        public void Click(string x_control) => On(() => { ((Button)Form.Controls[x_control]).PerformClick(); return 0; });

        /// <summary>Polls until the control's text holds x_part, for a bounded time.</summary>
        public void WaitFor(string x_control, string x_part, Form x_form = null) =>
            Poll(() => Text(x_control, x_form).Contains(x_part), "timed out waiting for '" + x_part + "' in " + x_control);

        /// <summary>Clicks without waiting, then closes the "Error" message box that the click shows.</summary>
        public void ClickToError(string x_control)
        {
            Form.BeginInvoke((MethodInvoker)(() => ((Button)Form.Controls[x_control]).PerformClick()));
            Poll(() => On(() => { Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text == "Error"); box?.Close(); return box != null; }),
                "no error message after clicking " + x_control);
        }

        private static void Poll(Func<bool> x_done, string x_failure)
        {
            DateTime end = DateTime.Now.AddMilliseconds(_WAIT_MS);
            while (!x_done())
            {
                Assert.True(DateTime.Now < end, x_failure);
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            On(() => { Form.Close(); return 0; });
            Assert.True(m_thread.Join(_WAIT_MS), "the main window did not close");
        }
    }
}

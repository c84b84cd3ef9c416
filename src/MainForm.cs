/*
 * Runs a Windows form that talks to a remote endpoint over two clients: a command client, and a
 * data client that writes acquisition data to a file. The form keeps its mode in button captions,
 * and each click handler branches on that text. The start button reads the idle caption, "Stop
 * DAQ" while acquiring, or "Abort" while a command script runs. Starting acquisition sends the
 * start command, opens the data file, then starts a 500 ms timer. That timer refreshes the
 * counters and watches a flag the data client sets on timeout. Log text and script end arrive
 * through callbacks that reach the UI thread, and text box settings are loaded from config.ini at
 * start and written back on close.
 */
namespace DAQ_Tester
{
	using System;
	using System.ComponentModel;
	using System.Threading.Tasks;
	using System.Drawing;
	using System.Windows.Forms;
	using System.IO;

	public class MainForm : System.Windows.Forms.Form
	{
		//===========================================================================================
		// Windows Form code
		//
		public MainForm()
		{
			// InitializeComponent creates every control used below; GuiDisconnect then disables
			// each action that needs a connection until Connect succeeds.
			InitializeComponent();

			//-----
			GuiDisconnect();
			// The designer caption "Start DAQ to File" differs from _butStartDAQ, which the click
			// handlers compare against, so this reset is what makes the button read as idle.
			butStartFileDAQ.Text = _butStartDAQ;
			butRun.Text = _butRun;

			// read ini file
			ReadIniFile();

			//-----
			m_daqClient = new DAQClient();
			m_ciClient = new CIClient();

			// The interval is set here, but the timer only starts after a successful acquisition
			// start.
			Timer.Interval = _TIMER_INTERVAL_MS;

			// The callback only sets a flag; Timer_Tick reacts to it on the UI thread, so this
			// callback touches no control.
			m_daqClient.OnTimeoutFileDAQ = () =>
			{
				m_timeoutFileDAQ = true;
			};

			// The client may call back from another thread; BeginInvoke posts the append to the UI
			// thread without waiting, since a stop holds the UI thread until the run thread ends.
			// On the UI thread the append is done at once, so the log keeps the order of events.
			m_ciClient.OnLog = (x_text) =>
			{
				if (!InvokeRequired)
					txtLog.AppendText(x_text);
				else BeginInvoke((MethodInvoker)delegate
				{
					txtLog.AppendText(x_text);
				});

			};

			// Unlike OnLog, this always posts through BeginInvoke, so the button changes run after
			// the current handler returns.
			m_ciClient.OnRunEnd = () =>
			{
				BeginInvoke((MethodInvoker)delegate
				{
					OnRunEnd();
				});
			};

			// Return in the send box acts as the Send button; butSend_Click never reads its sender
			// or event arguments, so the nulls are harmless.
			txtSend.KeyDown += (x_s, x_evt) =>
			{
				if (x_evt.KeyCode == Keys.Return)
					butSend_Click(null, null);
			};
		}

		//-----
		protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e)
		{
			m_udp?.Close();
			// A running script still uses the command client, so it is stopped first.
			if (butStartFileDAQ.Text == "Abort")
				m_ciClient.StopCIRun();
			m_daqClient.Disconnect();
			m_ciClient.Disconnect();

			SaveIniFile();

			base.OnFormClosing(e);
		}

		//-----
		// TestScan Timer
		private void Timer_Tick(object sender, System.EventArgs e)
		{
			// The flag is cleared before sending, so each timeout triggers one stop attempt; if
			// the send throws, the timer keeps running and later ticks only refresh the counters.
			if (m_timeoutFileDAQ)
			{
				m_timeoutFileDAQ = false;
				try
				{
					m_ciClient.Send(txtStopDaqCommand.Text, _CONFIRM_TIMEOUT);
				}
				catch (Exception ee)
				{
					MessageBox.Show(ee.Message, "Error", MessageBoxButtons.OK);
					return;
				}
				GuiStopDaq($"RX Filename DAQ Timeout ({m_daqClient.RxCounterFileDAQ} word32)");
			}

			// display counter nb read
			txtDAQFileNbWord.Text = m_daqClient.RxCounterFileDAQ.ToString();
			// Example: a rate of 2048 shows as "2000.0", since F1 keeps one decimal.
			txtDAQfileRate.Text = (m_daqClient.RealTimeXferRateFileDAQ / 1.024).ToString("F1");
		}

		private void GuiStopDaq(string x_message) {
			// The timer is stopped first so no later tick rewrites the counters or acts on the
			// flag.
			Timer.Stop();

			butStartFileDAQ.Text = _butStartDAQ;
			butStartFileDAQ.Enabled = true;
			butConnect.Enabled = true;
			butRun.Enabled = true;
			butSend.Enabled = true;
			butHelp.Enabled = true;

			//display counter nb read
			txtDAQFileNbWord.Text = m_daqClient.RxCounterFileDAQ.ToString();
			txtDAQfileRate.Text = (m_daqClient.RealTimeXferRateFileDAQ / 1.024).ToString("F1");

			txtMessage.Text = x_message;

			txtLog.AppendText($"\r\n**** DAQ stopped on '{txtDAQFileName.Text}' ****\r\n");
		}

		private void GuiStartDaq() {
			// "Stop DAQ" routes the next click to the stop branch; disabling butRun keeps a script
			// from starting during acquisition.
			butStartFileDAQ.Text = "Stop DAQ";
			butConnect.Enabled = false;
			butRun.Enabled = false;
			// Drops a timeout left from an earlier run, so the first tick of this run does not
			// stop it at once.
			m_timeoutFileDAQ = false;
			txtMessage.Text = "DAQ started ...";

			txtLog.AppendText($"\r\n**** DAQ started on '{txtDAQFileName.Text}' ****\r\n");
		}

		private void GuiConnect() {
			butConnect.Text = "Disconnect";
			butStartFileDAQ.Enabled = true;
			butRun.Enabled = true;
			butSend.Enabled = true;
			butHelp.Enabled = true;
		}
		/// <summary>
		/// Reverses GuiConnect; with the caption back to _butConnect, the next click connects
		/// again.
		/// </summary>
		private void GuiDisconnect() {
			butConnect.Text = _butConnect;
			butStartFileDAQ.Enabled = false;
			butRun.Enabled = false;
			butSend.Enabled = false;
			butHelp.Enabled = false;
		}

		// on run end
		private void OnRunEnd() {
			// request to stop DAQ (only change button)
			butStartFileDAQ.Text = _butStartDAQ;
			// Reached from the client's run-end callback or directly when StopCIRun returns false;
			// butRun is left alone because a script run never disables it.
			butSend.Enabled = true;
			butHelp.Enabled = true;
			butConnect.Enabled = true;
			butStartFileDAQ.Enabled = true;
		}

		//-----
		// inifile
		private void SaveIniFile() {
			// A relative path, so the file is resolved against the process current directory at
			// close time.
			string fileName = "./config.ini";

			string[] strs = File.Exists(fileName) ? File.ReadAllLines(fileName) : new string[0];

			// A missing file, or one with the wrong line count, is written whole from the boxes.
			if (strs.Length != (int)Inifile.NB) {
				strs = new string[(int)Inifile.NB];
				// Example: for a two-line file, all seven lines are rebuilt, e.g. "Timeout="
				// followed by txtTimeout's text.
				for (var ii = Inifile.TIMEOUT; ii < Inifile.NB; ++ii)
					strs[(int)ii] = m_iniFileIds[(int)ii] + getTextBox(ii).Text;
			}

			// copy header
			string[] strsw = new string[(int)Inifile.NB];
			// Copies entries TIMEOUT through STOP_CMD from the file; the two IP lines are
			// overwritten below, so the timeout and both commands keep the file's text even when
			// their boxes were edited.
			for (var ii = Inifile.TIMEOUT; ii < Inifile.DAQ_FILENAME; ++ii) {
				strsw[(int)ii] = strs[(int)ii];
			}

			// save (only IP and filenames)
			strsw[(int)Inifile.REMOTE_IP] = m_iniFileIds[(int)Inifile.REMOTE_IP] + txtRemoteIP.Text;
			strsw[(int)Inifile.LOCAL_IP] = m_iniFileIds[(int)Inifile.LOCAL_IP] + txtLocalIP.Text;
			strsw[(int)Inifile.DAQ_FILENAME] = m_iniFileIds[(int)Inifile.DAQ_FILENAME] + txtDAQFileName.Text;
			strsw[(int)Inifile.SCRIPT_FILENAME] = m_iniFileIds[(int)Inifile.SCRIPT_FILENAME] + txtFileName.Text;

			// Always writes exactly NB lines, the count ReadIniFile requires.
			File.WriteAllLines(fileName, strsw);
		}

		private void ReadIniFile() {
			string fileName = "./config.ini";

			if (!File.Exists(fileName)) {
				SetAllDefaultConfig(Inifile.TIMEOUT);
				return;
			}

			string[] strs = File.ReadAllLines(fileName);
			// file not correct
			if (strs.Length != (int)Inifile.NB) {
				SetAllDefaultConfig(Inifile.TIMEOUT);
				return;
			}

			// Lines match entries by position; a wrong prefix or empty value resets only that
			// entry. Example: a line "Timeout=" gives an empty value, so txtTimeout becomes
			// "1000".
			for (Inifile ii = Inifile.TIMEOUT; ii < Inifile.NB; ++ii) {
				bool read = false;
				string str = GetConfigValue(strs[(int)ii], m_iniFileIds[(int)ii]);
				if (!string.IsNullOrEmpty(str)) {
					TextBox tb = getTextBox(ii);
					if (tb != null) {
						tb.Text = str;
						read = true;
					}
				}
				if(!read)
					SetDefaultConfig(ii);
			}
		}

		private TextBox getTextBox(Inifile x_index) {
			TextBox tb = null;
			switch (x_index) {
				case Inifile.TIMEOUT: tb = txtTimeout; break;

				case Inifile.REMOTE_IP: tb = txtRemoteIP; break;
				case Inifile.LOCAL_IP: tb = txtLocalIP; break;

				case Inifile.START_CMD: tb = txtStartDaqCommand; break;
				case Inifile.STOP_CMD: tb = txtStopDaqCommand; break;

				case Inifile.DAQ_FILENAME: tb = txtDAQFileName; break;
				case Inifile.SCRIPT_FILENAME: tb = txtFileName; break;
			}
			return tb;
		}

		/// <summary>
		/// Returns the text after the prefix, or null when the line lacks it; the match is
		/// case-sensitive, so "timeout=5" yields null.
		/// </summary>
		private string GetConfigValue(string x_line, string x_id) {
			string str = null;
			if (x_line.StartsWith(x_id)) {
				str = x_line.Remove(0, x_id.Length);
			}
			return str;
		}

		private void SetAllDefaultConfig(Inifile x_startIndex) {
			for (Inifile ii = x_startIndex; ii < Inifile.NB; ++ii) {
				SetDefaultConfig(ii);
			}
		}

		/// <summary>
		/// ReadIniFile sets every box either from the file or from here, so these defaults, not the
		/// designer texts, apply.
		/// </summary>
		private void SetDefaultConfig(Inifile x_index) {
			switch (x_index) {
				case Inifile.TIMEOUT: txtTimeout.Text = "1000"; break;

				case Inifile.REMOTE_IP: txtRemoteIP.Text = "10.195.50.79"; break;
				case Inifile.LOCAL_IP: txtLocalIP.Text = "10.194.51.80"; break;

				case Inifile.START_CMD: txtStartDaqCommand.Text = "UT1_EnReadout 1"; break;
				case Inifile.STOP_CMD: txtStopDaqCommand.Text = "UT1_EnReadout 0"; break;

				case Inifile.DAQ_FILENAME: txtDAQFileName.Text = "D:/Data/FASER-CAL/test.daq"; break;
				case Inifile.SCRIPT_FILENAME: txtFileName.Text = "D:/Data/FASER-CAL/script/test1.txt"; break;
			}
		}

		//-----
		// on Connect 
		private void butConnect_Click(object sender, System.EventArgs e)
		{
			try
			{
				// The caption picks the direction; if either connect throws, the catch shows the
				// error and the captions stay disconnected.
				if (butConnect.Text == _butConnect)
				{
					// TCP socket data
					m_daqClient.Connect(txtRemoteIP.Text, txtLocalIP.Text);

					// TCP socket command
					m_ciClient.Connect(txtRemoteIP.Text, txtLocalIP.Text);

					GuiConnect();

					// purge socket (but not required)
					Task.Delay(100).Wait();
					// Waits 100 ms on the UI thread, then flushes the command client before any
					// command is sent.
					m_ciClient.Flush(1);
				}
				else
				{
					m_daqClient.Disconnect();
					m_ciClient.Disconnect();

					GuiDisconnect();
				}
			}
			catch (Exception ee)
			{
				MessageBox.Show(ee.Message, "Error", MessageBoxButtons.OK);
			}
		}

		//-----
		// Start fileDAQ
		private void butStartFileDAQ_Click(object sender, System.EventArgs e)
		{
			try
			{
				// Starting sends the start command before opening the file, and stopping sends the
				// stop command before closing it. An error in starting returns the buttons to idle;
				// one in stopping leaves Stop DAQ to be clicked again.
				if (butStartFileDAQ.Text == _butStartDAQ)
				{
					// timeout
					ushort usTimeout;
					// TryParse accepts 0 to 65535; "70000" or "-1" throws to the outer catch
					// before GuiStartDaq, so the buttons stay idle.
					if (!ushort.TryParse(txtTimeout.Text, out usTimeout))
						throw new ArgumentException("Timeout is invalid (wrong Uint16)");

					//---
					GuiStartDaq();

					// Start DAQ
					try
					{
						// If either call throws, GuiStopDaq restores the idle buttons; its
						// Timer.Stop does nothing here because the timer has not started.
						m_ciClient.Send(txtStartDaqCommand.Text, _CONFIRM_TIMEOUT);
						m_daqClient.StartFileDAQ(txtDAQFileName.Text, usTimeout);
					}
					catch (Exception ee)
					{
						GuiStopDaq(ee.Message);
						MessageBox.Show(ee.Message, "Error", MessageBoxButtons.OK);
						return;
					}

					// start timer
					Timer.Start();
				}
				else
				{
					// Buttons are disabled before stopping; GuiStopDaq re-enables them on success,
					// and on an error they come back as they were, so the stop can be retried.
					butStartFileDAQ.Enabled = false;
					butRun.Enabled = false;
					butSend.Enabled = false;
					butHelp.Enabled = false;

					// stop
					try
					{
						m_ciClient.Send(txtStopDaqCommand.Text, _CONFIRM_TIMEOUT);
						m_daqClient.StopFileDAQ();
					}
					catch (Exception ee)
					{
						butStartFileDAQ.Enabled = true;
						butSend.Enabled = true;
						butHelp.Enabled = true;
						MessageBox.Show(ee.Message, "Error", MessageBoxButtons.OK);
						return;
					}

					//---
					GuiStopDaq("DAQ stopped...");
				}
			}
			catch (Exception ee)	// sending error
			{
				MessageBox.Show(ee.Message, "Error", MessageBoxButtons.OK);
			}
		}

		//-----
		// Clear log
		private void butClearLog_Click(object sender, System.EventArgs e)
		{
			txtLog.Text = "";
		}

		//-----
		// Display Udp logger
		private void butUdpLogger_Click(object sender, EventArgs e)
		{
			// A closed logger window is dropped so the next click opens a new one; while IsShown
			// is true, a click changes nothing.
			if (m_udp != null && !m_udp.IsShown)
				m_udp = null;
			if (m_udp == null) {
				m_udp = new UdpLogger(txtLocalIP.Text, txtRemoteIP.Text, _REMOTEPORT_LOGGER);
				m_udp.Show();
			}
		}

		//-----
		// Send
		private void butSend_Click(object sender, EventArgs e)
		{
			try
			{
				m_ciClient.Send(txtSend.Text, _CONFIRM_TIMEOUT);
			}
			catch (Exception ee)
			{
				MessageBox.Show(ee.Message, "Error", MessageBoxButtons.OK);
			}
		}

		//-----
		// GetHelp
		private void butHelp_Click(object sender, EventArgs e)
		{
			try
			{
				m_ciClient.Send("help", _CONFIRM_TIMEOUT);
			}
			catch (Exception ee)
			{
				MessageBox.Show(ee.Message, "Error", MessageBoxButtons.OK);
			}
		}

		//-----
		// CI RUN
		private void butRun_Click(object sender, System.EventArgs e)
		{
			try
			{
				// butRun is disabled during acquisition, so the else branch is reached with the
				// "Abort" caption. When StopCIRun returns false, buttons are restored here;
				// otherwise the client's run-end callback restores them.
				if (butStartFileDAQ.Text == _butStartDAQ)
				{
					// Runs before any button change, so a throw leaves the form idle.
					m_ciClient.StartCIRun(txtFileName.Text, _RUN_CONFIRM_TIMEOUT);

					//---
					butStartFileDAQ.Text = "Abort";
					// butRun stays enabled so a second click reaches the stop branch.
					butSend.Enabled = false;
					butHelp.Enabled = false;
					// to be sure
					butConnect.Enabled = false;
					butStartFileDAQ.Enabled = false;
				}
				else
				{
					// stop
					if (!m_ciClient.StopCIRun())
						OnRunEnd();
				}

			}
			catch (Exception ee)
			{
				MessageBox.Show(ee.Message, "Error", MessageBoxButtons.OK);
			}
		}

		private void butBrowse_Click(object sender, EventArgs e)
		{
			// get directory from text box
			using (var openFileDialog = new OpenFileDialog()) {
				string dir = Path.GetDirectoryName(txtFileName.Text);
				// When the box text has no existing directory, the dialog opens at c:\.
				if(!Directory.Exists(dir))
					dir = @"c:\";
				openFileDialog.InitialDirectory = dir;

				openFileDialog.Filter = "txt files (*.txt)|*.txt|All files (*.*)|*.*";
				openFileDialog.FilterIndex = 1;
				// Restores the process current directory after the dialog, so "./config.ini" still
				// resolves to the same folder on close.
				openFileDialog.RestoreDirectory = true;

				if (openFileDialog.ShowDialog() == DialogResult.OK) {
					txtFileName.Text = openFileDialog.FileName;
				}
			}
		}

		//===========================================================================================
		// Windows Form Designer

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private Label label1;
		private TextBox txtRemoteIP;
		private Button butConnect;
		private TextBox txtLocalIP;
		private Label label7;
		private System.Windows.Forms.Timer Timer;
		private Button butStartFileDAQ;
		private TextBox txtDAQFileName;
		private Label label16;
		private TextBox txtDAQFileNbWord;
		private TextBox txtDAQfileRate;
		private Label label17;
		private Label label18;
		private Label label2;
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            this.label1 = new System.Windows.Forms.Label();
            this.txtRemoteIP = new System.Windows.Forms.TextBox();
            this.butConnect = new System.Windows.Forms.Button();
            this.txtLocalIP = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.Timer = new System.Windows.Forms.Timer(this.components);
            this.butStartFileDAQ = new System.Windows.Forms.Button();
            this.txtDAQFileName = new System.Windows.Forms.TextBox();
            this.label16 = new System.Windows.Forms.Label();
            this.txtDAQFileNbWord = new System.Windows.Forms.TextBox();
            this.txtDAQfileRate = new System.Windows.Forms.TextBox();
            this.label17 = new System.Windows.Forms.Label();
            this.label18 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.txtTimeout = new System.Windows.Forms.TextBox();
            this.txtMessage = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.txtLog = new System.Windows.Forms.TextBox();
            this.butClearLog = new System.Windows.Forms.Button();
            this.label4 = new System.Windows.Forms.Label();
            this.txtFileName = new System.Windows.Forms.TextBox();
            this.butRun = new System.Windows.Forms.Button();
            this.butBrowse = new System.Windows.Forms.Button();
            this.txtSend = new System.Windows.Forms.TextBox();
            this.butSend = new System.Windows.Forms.Button();
            this.txtStartDaqCommand = new System.Windows.Forms.TextBox();
            this.txtStopDaqCommand = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.butUdpLogger = new System.Windows.Forms.Button();
            this.butHelp = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(17, 47);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(60, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Remote IP:";
            // 
            // txtRemoteIP
            // 
            this.txtRemoteIP.Location = new System.Drawing.Point(80, 44);
            this.txtRemoteIP.Name = "txtRemoteIP";
            this.txtRemoteIP.Size = new System.Drawing.Size(89, 20);
            this.txtRemoteIP.TabIndex = 1;
            this.txtRemoteIP.Text = "10.195.50.79";
            // 
            // butConnect
            // 
            this.butConnect.Location = new System.Drawing.Point(20, 14);
            this.butConnect.Name = "butConnect";
            this.butConnect.Size = new System.Drawing.Size(149, 24);
            this.butConnect.TabIndex = 2;
            this.butConnect.Text = "Connect";
            this.butConnect.UseVisualStyleBackColor = true;
            this.butConnect.Click += new System.EventHandler(this.butConnect_Click);
            // 
            // txtLocalIP
            // 
            this.txtLocalIP.Location = new System.Drawing.Point(80, 70);
            this.txtLocalIP.Name = "txtLocalIP";
            this.txtLocalIP.Size = new System.Drawing.Size(89, 20);
            this.txtLocalIP.TabIndex = 9;
            this.txtLocalIP.Text = "10.194.51.80";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(17, 73);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(49, 13);
            this.label7.TabIndex = 8;
            this.label7.Text = "Local IP:";
            // 
            // Timer
            // 
            this.Timer.Tick += new System.EventHandler(this.Timer_Tick);
            // 
            // butStartFileDAQ
            // 
            this.butStartFileDAQ.Location = new System.Drawing.Point(20, 339);
            this.butStartFileDAQ.Name = "butStartFileDAQ";
            this.butStartFileDAQ.Size = new System.Drawing.Size(141, 24);
            this.butStartFileDAQ.TabIndex = 2;
            this.butStartFileDAQ.Text = "Start DAQ to File";
            this.butStartFileDAQ.UseVisualStyleBackColor = true;
            this.butStartFileDAQ.Click += new System.EventHandler(this.butStartFileDAQ_Click);
            // 
            // txtDAQFileName
            // 
            this.txtDAQFileName.Location = new System.Drawing.Point(252, 343);
            this.txtDAQFileName.Name = "txtDAQFileName";
            this.txtDAQFileName.Size = new System.Drawing.Size(360, 20);
            this.txtDAQFileName.TabIndex = 11;
            this.txtDAQFileName.Text = "D:/Data/FASER-CAL/test.daq";
            // 
            // label16
            // 
            this.label16.AutoSize = true;
            this.label16.Location = new System.Drawing.Point(168, 346);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(78, 13);
            this.label16.TabIndex = 10;
            this.label16.Text = "DAQ file name:";
            // 
            // txtDAQFileNbWord
            // 
            this.txtDAQFileNbWord.Location = new System.Drawing.Point(715, 344);
            this.txtDAQFileNbWord.Name = "txtDAQFileNbWord";
            this.txtDAQFileNbWord.ReadOnly = true;
            this.txtDAQFileNbWord.Size = new System.Drawing.Size(132, 20);
            this.txtDAQFileNbWord.TabIndex = 5;
            // 
            // txtDAQfileRate
            // 
            this.txtDAQfileRate.Location = new System.Drawing.Point(715, 369);
            this.txtDAQfileRate.Name = "txtDAQfileRate";
            this.txtDAQfileRate.ReadOnly = true;
            this.txtDAQfileRate.Size = new System.Drawing.Size(132, 20);
            this.txtDAQfileRate.TabIndex = 5;
            // 
            // label17
            // 
            this.label17.AutoSize = true;
            this.label17.Location = new System.Drawing.Point(641, 347);
            this.label17.Name = "label17";
            this.label17.Size = new System.Drawing.Size(66, 13);
            this.label17.TabIndex = 6;
            this.label17.Text = "Word32 RX:";
            // 
            // label18
            // 
            this.label18.AutoSize = true;
            this.label18.Location = new System.Drawing.Point(641, 372);
            this.label18.Name = "label18";
            this.label18.Size = new System.Drawing.Size(66, 13);
            this.label18.TabIndex = 6;
            this.label18.Text = "Rate (KB/s):";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(17, 372);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(70, 13);
            this.label2.TabIndex = 8;
            this.label2.Text = "Timeout (ms):";
            // 
            // txtTimeout
            // 
            this.txtTimeout.Location = new System.Drawing.Point(91, 369);
            this.txtTimeout.Name = "txtTimeout";
            this.txtTimeout.Size = new System.Drawing.Size(70, 20);
            this.txtTimeout.TabIndex = 9;
            this.txtTimeout.Text = "2000";
            // 
            // txtMessage
            // 
            this.txtMessage.Location = new System.Drawing.Point(252, 369);
            this.txtMessage.Name = "txtMessage";
            this.txtMessage.ReadOnly = true;
            this.txtMessage.Size = new System.Drawing.Size(360, 20);
            this.txtMessage.TabIndex = 5;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(167, 372);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(78, 13);
            this.label3.TabIndex = 10;
            this.label3.Text = "DAQ message:";
            // 
            // txtLog
            // 
            this.txtLog.AcceptsReturn = true;
            this.txtLog.Font = new System.Drawing.Font("Consolas", 8F);
            this.txtLog.Location = new System.Drawing.Point(252, 12);
            this.txtLog.Multiline = true;
            this.txtLog.Name = "txtLog";
            this.txtLog.ReadOnly = true;
            this.txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.txtLog.Size = new System.Drawing.Size(1017, 294);
            this.txtLog.TabIndex = 12;
            // 
            // butClearLog
            // 
            this.butClearLog.Location = new System.Drawing.Point(20, 169);
            this.butClearLog.Name = "butClearLog";
            this.butClearLog.Size = new System.Drawing.Size(95, 24);
            this.butClearLog.TabIndex = 13;
            this.butClearLog.Text = "Clear Log";
            this.butClearLog.UseVisualStyleBackColor = true;
            this.butClearLog.Click += new System.EventHandler(this.butClearLog_Click);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(345, 315);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(55, 13);
            this.label4.TabIndex = 10;
            this.label4.Text = "File name:";
            // 
            // txtFileName
            // 
            this.txtFileName.Location = new System.Drawing.Point(406, 313);
            this.txtFileName.Name = "txtFileName";
            this.txtFileName.Size = new System.Drawing.Size(385, 20);
            this.txtFileName.TabIndex = 11;
            this.txtFileName.Text = "D:/Data/FASER-CAL/script/test1.txt";
            // 
            // butRun
            // 
            this.butRun.Location = new System.Drawing.Point(252, 310);
            this.butRun.Name = "butRun";
            this.butRun.Size = new System.Drawing.Size(84, 24);
            this.butRun.TabIndex = 13;
            this.butRun.Text = "Run";
            this.butRun.UseVisualStyleBackColor = true;
            this.butRun.Click += new System.EventHandler(this.butRun_Click);
            // 
            // butBrowse
            // 
            this.butBrowse.Location = new System.Drawing.Point(797, 310);
            this.butBrowse.Name = "butBrowse";
            this.butBrowse.Size = new System.Drawing.Size(50, 24);
            this.butBrowse.TabIndex = 13;
            this.butBrowse.Text = "...";
            this.butBrowse.UseVisualStyleBackColor = true;
            this.butBrowse.Click += new System.EventHandler(this.butBrowse_Click);
            // 
            // txtSend
            // 
            this.txtSend.Font = new System.Drawing.Font("Consolas", 8F);
            this.txtSend.Location = new System.Drawing.Point(20, 230);
            this.txtSend.Name = "txtSend";
            this.txtSend.Size = new System.Drawing.Size(225, 20);
            this.txtSend.TabIndex = 11;
            this.txtSend.Text = "help";
            // 
            // butSend
            // 
            this.butSend.Location = new System.Drawing.Point(20, 199);
            this.butSend.Name = "butSend";
            this.butSend.Size = new System.Drawing.Size(95, 24);
            this.butSend.TabIndex = 13;
            this.butSend.Text = "Send";
            this.butSend.UseVisualStyleBackColor = true;
            this.butSend.Click += new System.EventHandler(this.butSend_Click);
            // 
            // txtStartDaqCommand
            // 
            this.txtStartDaqCommand.Location = new System.Drawing.Point(20, 292);
            this.txtStartDaqCommand.Name = "txtStartDaqCommand";
            this.txtStartDaqCommand.Size = new System.Drawing.Size(181, 20);
            this.txtStartDaqCommand.TabIndex = 11;
            this.txtStartDaqCommand.Text = "UT1_EnReadout 1";
            // 
            // txtStopDaqCommand
            // 
            this.txtStopDaqCommand.Location = new System.Drawing.Point(20, 314);
            this.txtStopDaqCommand.Name = "txtStopDaqCommand";
            this.txtStopDaqCommand.Size = new System.Drawing.Size(181, 20);
            this.txtStopDaqCommand.TabIndex = 11;
            this.txtStopDaqCommand.Text = "UT1_EnReadout 0";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(17, 276);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(139, 13);
            this.label5.TabIndex = 10;
            this.label5.Text = "Start/Stop DAQ commands:";
            // 
            // butUdpLogger
            // 
            this.butUdpLogger.Location = new System.Drawing.Point(20, 139);
            this.butUdpLogger.Name = "butUdpLogger";
            this.butUdpLogger.Size = new System.Drawing.Size(95, 24);
            this.butUdpLogger.TabIndex = 13;
            this.butUdpLogger.Text = "UDP Logger";
            this.butUdpLogger.UseVisualStyleBackColor = true;
            this.butUdpLogger.Click += new System.EventHandler(this.butUdpLogger_Click);
            // 
            // butHelp
            // 
            this.butHelp.Location = new System.Drawing.Point(121, 200);
            this.butHelp.Name = "butHelp";
            this.butHelp.Size = new System.Drawing.Size(95, 24);
            this.butHelp.TabIndex = 13;
            this.butHelp.Text = "Help";
            this.butHelp.UseVisualStyleBackColor = true;
            this.butHelp.Click += new System.EventHandler(this.butHelp_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1281, 401);
            this.Controls.Add(this.butBrowse);
            this.Controls.Add(this.butRun);
            this.Controls.Add(this.butHelp);
            this.Controls.Add(this.butSend);
            this.Controls.Add(this.butUdpLogger);
            this.Controls.Add(this.butClearLog);
            this.Controls.Add(this.txtLog);
            this.Controls.Add(this.txtFileName);
            this.Controls.Add(this.txtSend);
            this.Controls.Add(this.txtStopDaqCommand);
            this.Controls.Add(this.txtStartDaqCommand);
            this.Controls.Add(this.txtDAQFileName);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.label16);
            this.Controls.Add(this.txtTimeout);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.txtLocalIP);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.label18);
            this.Controls.Add(this.label17);
            this.Controls.Add(this.txtDAQfileRate);
            this.Controls.Add(this.txtMessage);
            this.Controls.Add(this.txtDAQFileNbWord);
            this.Controls.Add(this.butStartFileDAQ);
            this.Controls.Add(this.butConnect);
            this.Controls.Add(this.txtRemoteIP);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Name = "MainForm";
            this.Text = "Dramedor FaserCal OCB DAQ Tester";
            this.ResumeLayout(false);
            this.PerformLayout();

		}

		// inifile info
		private enum Inifile
		{
			/// <summary>
			/// Member order is the line order in config.ini and the index into m_iniFileIds; NB
			/// equals the entry count, 7, and is the required line count.
			/// </summary>
			TIMEOUT, REMOTE_IP, LOCAL_IP, START_CMD, STOP_CMD, DAQ_FILENAME, SCRIPT_FILENAME, NB
		};
		/// <summary>
		/// One prefix per enum entry, in the same order; a saved line is a prefix followed by the
		/// box text.
		/// </summary>
		private string[] m_iniFileIds = {
			"Timeout=",
			"RemoteIP=",
			"LocalIP=",
			"StartCmd=",
			"StopCmd=",
			"DaqFile=",
			"ScriptFile="
		}; 

		//-----------------------------------------------------------
		const int _TIMER_INTERVAL_MS = 500;
		const ushort _REMOTEPORT_LOGGER = 50005;
		/// <summary>
		/// Every Send uses this value; only the script start uses _RUN_CONFIRM_TIMEOUT.
		/// </summary>
		const int _CONFIRM_TIMEOUT = 20;
		const int _RUN_CONFIRM_TIMEOUT = 100;
		// ci dramedor ethernet and port definition
		UdpLogger m_udp = null;
		/// <summary>
		/// Both clients are created in the constructor and connected and disconnected together.
		/// </summary>
		DAQClient m_daqClient = null;
		CIClient m_ciClient = null;

		// File DAQ done
		bool m_timeoutFileDAQ = false;

		//-----
		private const string _butStartDAQ = "Start DAQ";
		/// <summary>
		/// These captions, with the "Stop DAQ" and "Abort" literals, serve as the form's mode, so
		/// renaming one means changing each comparison against it.
		/// </summary>
		private const string _butConnect = "Connect";
		private const string _butRun = "Run";
		private TextBox txtTimeout;
		private TextBox txtMessage;
		private Label label3;
		private TextBox txtLog;
		private Button butClearLog;
		private Label label4;
		private TextBox txtFileName;
		private Button butRun;
		private Button butBrowse;
		private TextBox txtSend;
		private Button butSend;
		private TextBox txtStartDaqCommand;
		private TextBox txtStopDaqCommand;
		private Label label5;
        private Button butUdpLogger;
        private Button butHelp;
    }
}

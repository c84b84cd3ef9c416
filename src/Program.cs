/*
 * Enables visual styles and runs MainForm on an STA thread, showing any exception escaping the run
 * in a message box.
 */
namespace DAQ_Tester
{
	using System;
	using System.Windows.Forms;

	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			try
			{

				Application.Run(new MainForm());
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message, "Unknown Error", MessageBoxButtons.OK);
			}
		}
	}
}

/*
 * Sends console output and errors to a log file, runs the main window, and puts the console back
 * after the window closes.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace StreamingVisualize
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
			FileStream ostrm;
			StreamWriter writer;
			TextWriter oldOut = Console.Out;
			try
			{
				ostrm = new FileStream("c:/strvizdbg.txt", FileMode.Create, FileAccess.Write);
				writer = new StreamWriter(ostrm);
			}
			catch (Exception e)
			{
				Console.WriteLine("Cannot open Redirect.txt for writing");
				Console.WriteLine(e.Message);
				return;
			}
			// Each write goes straight to the file, so the log keeps up if the process stops
			// early.
			writer.AutoFlush = true;
			Console.SetOut(writer);
			Console.SetError(writer);
			Console.WriteLine("Piping op to a text file");
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainFrame frame = new MainFrame(args);
            // Unhandled exceptions on the UI thread go to the main window's handler.
            Application.ThreadException += frame.ThreadException;
            Application.Run(frame);
			Console.SetOut(oldOut);
			writer.Close();
			ostrm.Close();
			Console.WriteLine("Done");
        }
    }
}

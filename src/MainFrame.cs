/*
 * Runs the main window, which opens capture files and accepts game connections on a TCP port. A
 * background thread accepts each connection and posts it to the UI thread. There OpenConnection
 * creates a Scene, a FlexibleClient window for it and a LiveConnection that feeds it. Captures
 * come from the File menu or from the first command-line argument and open through
 * FlexibleClient.OpenCapture. Closing this window closes every FlexibleClient and stops the
 * listener, which ends the accept thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using StreamingVisualize.Controller;
using StreamingVisualize.Model;
using StreamingVisualize.View;

namespace StreamingVisualize
{
    /// <summary>
    /// The main window. It opens captures and waits for games to connect; each capture or
    /// connection gets its own FlexibleClient.
    /// </summary>
    public class MainFrame : Form
    {
        /// <summary>
        /// Shows whether listening started and, if it did not, why.
        /// </summary>
        private Label StatusLabel = new Label();
        /// <summary>
        /// Set only after Start succeeds, so it stays null when the port could not be opened;
        /// OnFormClosed stops it.
        /// </summary>
        private TcpListener Listener;

        public MainFrame(string[] args)
        {
            Text = "StreamingVisualize";
            ClientSize = new Size(480, 120);
            Menu = new MainMenu(new MenuItem[]
            {
                new MenuItem("&File", new MenuItem[]
                {
                    new MenuItem("&Open capture...", (sender, e) => OpenCaptureAs(), Shortcut.CtrlO),
                    new MenuItem("E&xit", (sender, e) => Close()),
                }),
            });
            StatusLabel.Dock = DockStyle.Fill;
            StatusLabel.TextAlign = ContentAlignment.MiddleCenter;
            StatusLabel.Text = "Open a capture from the File menu.";
            Controls.Add(StatusLabel);

            // Listening starts in the constructor, on the port from the application settings.
            Listen(Properties.Settings.Default.ListenPort);

            if (args.Length > 0)
            {
                string filename = args[0];
                // Deferred to Shown so the capture's window and any error box appear after the
                // main window exists.
                Shown += (sender, e) => OpenCapture(filename);
            }
        }

        /// <summary>
        /// Waits for games on port, on all interfaces. Each connection gets its own window.
        /// </summary>
        public void Listen(int port)
        {
            try
            {
                // IPAddress.Any accepts connections on every network interface.
                TcpListener listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                Listener = listener;
                Thread thread = new Thread(() => AcceptConnections(listener));
                thread.Name = "Listener";
                thread.IsBackground = true;
                thread.Start();
                StatusLabel.Text = "Waiting for a game on port " + port + ". Open a capture from the File menu.";
            }
            catch (SocketException e)
            {
                // A port already in use lands here; the program keeps running and can still open
                // captures.
                Console.WriteLine("Cannot listen on port " + port + ": " + e.Message);
                StatusLabel.Text = "Cannot listen on port " + port + ": " + e.Message;
            }
        }

        private void AcceptConnections(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    // Blocks until a game connects. Listener.Stop in OnFormClosed makes it throw,
                    // which ends the loop through the catch.
                    TcpClient client = listener.AcceptTcpClient();
                    // Windows are created on the UI thread, so the client is handed over with
                    // BeginInvoke.
                    BeginInvoke((Action)(() => OpenConnection(client)));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Listener stopped: " + e.Message);
            }
        }

        private void OpenConnection(TcpClient client)
        {
            Scene scene = new Scene();
            try
            {
                // The window title carries the remote endpoint of the game.
                FlexibleClient window = new FlexibleClient(scene, "Live " + client.Client.RemoteEndPoint);
                window.Show();
                // The connection starts after Show, because LiveConnection posts to this window
                // with BeginInvoke.
                new LiveConnection(client, window.Controller).Start();
            }
            catch (Exception e)
            {
                // Called through BeginInvoke, where an exception would not reach ThreadException.
                scene.Playback.Terminate();
                // No LiveConnection owns the socket at this point, so it is closed here.
                client.Close();
                ThreadException(this, new ThreadExceptionEventArgs(e));
            }
        }

        private void OpenCaptureAs()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            // Capture files are the first filter choice and all files the second.
            dialog.Filter = "StreamingVisualize capture (*.svz)|*.svz|All files (*.*)|*.*";
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                OpenCapture(dialog.FileName);
            }
        }

        /// <summary>
        /// A file that cannot be read is reported, and the program goes on.
        /// </summary>
        public FlexibleClient OpenCapture(string filename)
        {
            try
            {
                return FlexibleClient.OpenCapture(filename);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                MessageBox.Show(this, "Cannot open " + filename + ": " + e.Message, "StreamingVisualize Error");
                // Callers get null when the file could not be opened.
                return null;
            }
        }

        public void ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            // The full exception text with its stack trace goes to the console; the message box
            // shows only the message.
            Console.WriteLine(e.Exception.ToString());
            MessageBox.Show(e.Exception.Message, "StreamingVisualize Error");
        }

        /// <summary>
        /// Closes the scene windows too, so their playback threads end with the program.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The windows are copied first because closing a form removes it from
            // Application.OpenForms, which must not change while it is being enumerated.
            List<Form> clients = new List<Form>();
            foreach (Form form in Application.OpenForms)
            {
                if (form is FlexibleClient)
                    clients.Add(form);
            }
            foreach (Form form in clients)
            {
                form.Close();
            }
            // Null when listening failed at startup.
            if (Listener != null)
                Listener.Stop();
            base.OnFormClosed(e);
        }
    }
}

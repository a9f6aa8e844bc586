using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using StreamingVisualize.View;

namespace StreamingVisualize
{
    /// <summary>
    /// The main window. It opens captures and waits for games to connect; each capture or
    /// connection gets its own FlexibleClient.
    /// </summary>
    public class MainFrame : Form
    {
        private Label StatusLabel = new Label();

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

            if (args.Length > 0)
            {
                string filename = args[0];
                Shown += (sender, e) => OpenCapture(filename);
            }
        }

        private void OpenCaptureAs()
        {
            OpenFileDialog dialog = new OpenFileDialog();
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
                FlexibleClient client = FlexibleClient.OpenCapture(filename);
                client.Show();
                return client;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                MessageBox.Show(this, "Cannot open " + filename + ": " + e.Message, "StreamingVisualize Error");
                return null;
            }
        }

        public void ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            Console.WriteLine(e.Exception.ToString());
            MessageBox.Show(e.Exception.Message, "StreamingVisualize Error");
        }

        /// <summary>
        /// Closes the scene windows too, so their playback threads end with the program.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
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
            base.OnFormClosed(e);
        }
    }
}

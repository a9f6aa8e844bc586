/*
 * Shows how far a long job got, in a fixed dialog, and lets the user ask it to stop. A worker
 * calls SetStatus, which moves itself to the UI thread with BeginInvoke when needed, and polls
 * ShouldAbort. Abort only raises a flag; it is up to the job to check it and stop.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace StreamingVisualize.View
{
    /// <summary>
    /// A small window that shows how far a long job got, with an Abort button. SetStatus and
    /// ShouldAbort may be called from a worker thread.
    /// </summary>
    public class ProgressView : Form
    {
        private Label StatusLabel = new Label();
        private ProgressBar Progress = new ProgressBar();
        private Button AbortButton = new Button();
        /// <summary>
        /// Volatile, so a worker thread polling ShouldAbort sees a flag set on the UI thread
        /// without a lock.
        /// </summary>
        private volatile bool AbortRequested;

        public ProgressView(string title, int maximum)
        {
            Text = title;
            ClientSize = new Size(400, 100);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;

            StatusLabel.SetBounds(10, 10, 380, 20);
            Progress.SetBounds(10, 35, 380, 20);
            // Kept at least 1; a job sized by a scene with 0 frames gets a maximum of 1.
            Progress.Maximum = Math.Max(maximum, 1);
            AbortButton.Text = "Abort";
            AbortButton.SetBounds(310, 65, 80, 25);
            AbortButton.Click += (sender, e) => Abort();
            Controls.Add(StatusLabel);
            Controls.Add(Progress);
            Controls.Add(AbortButton);
        }

        public void SetStatus(string text, int progress)
        {
            if (InvokeRequired)
            {
                BeginInvoke((Action)(() => SetStatus(text, progress)));
                return;
            }
            StatusLabel.Text = text;
            // Clamped because ProgressBar throws on values outside its range; with Maximum 10,
            // progress 15 shows 10 and -3 shows 0.
            Progress.Value = Math.Max(0, Math.Min(progress, Progress.Maximum));
        }

        public void Abort()
        {
            AbortRequested = true;
            // The button is disabled after one click; later calls change nothing.
            AbortButton.Enabled = false;
        }

        public bool ShouldAbort()
        {
            return AbortRequested;
        }
    }
}

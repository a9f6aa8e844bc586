/*
 * Runs a single shared find window. ShowDialog creates it on first use, points it at a scene,
 * brings it forward and refreshes the results. Each text change searches the names in the scene's
 * StreamableLookup without regard to case and lists each matching streamable once. Enter or a
 * double-click passes the chosen streamable, or the first result if none is chosen, to
 * OnItemSelectedCb.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using StreamingVisualize.Controller;
using StreamingVisualize.Model;

namespace StreamingVisualize.View
{
    /// <summary>
    /// The modeless find dialog: lists the streamables whose name contains the typed text, and
    /// hands the chosen one to OnItemSelectedCb.
    /// </summary>
    public class FindStreamable : Form
    {
        public delegate void OnItemSelected(Streamable streamable);

        /// <summary>
        /// The open window, or null. Closing the form resets it, so the next ShowDialog builds a
        /// fresh one.
        /// </summary>
        public static FindStreamable Instance;

        public OnItemSelected OnItemSelectedCb;

        private Scene Scene;
        private TextBox NameBox = new TextBox();
        private ListBox Results = new ListBox();

        public FindStreamable()
        {
            Text = "Find Streamable";
            ClientSize = new Size(400, 300);
            NameBox.Dock = DockStyle.Top;
            Results.Dock = DockStyle.Fill;
            Controls.Add(Results);
            Controls.Add(NameBox);
            NameBox.TextChanged += (sender, e) => UpdateResults();
            NameBox.KeyDown += (sender, e) => { if (e.KeyCode == Keys.Enter) SelectItem(); };
            Results.DoubleClick += (sender, e) => SelectItem();
            Results.KeyDown += (sender, e) => { if (e.KeyCode == Keys.Enter) SelectItem(); };
            FormClosed += (sender, e) => Instance = null;
        }

        public static void ShowDialog(MainController controller, Scene scene)
        {
            if (Instance == null)
            {
                Instance = new FindStreamable();
            }
            // Set on every call, so a reused window searches the scene it was last given.
            Instance.Scene = scene;
            Instance.Show();
            Instance.Activate();
            Instance.UpdateResults();
        }

        private void UpdateResults()
        {
            string text = NameBox.Text;
            List<Streamable> found = new List<Streamable>();
            // Empty text leaves the list empty instead of matching every name.
            if (text.Length > 0)
            {
                // Holds the lookup's lock while enumerating, so other code that locks the same
                // object cannot change it during the scan.
                lock (Scene.StreamableLookup)
                {
                    foreach (KeyValuePair<string, Streamable> pair in Scene.StreamableLookup)
                    {
                        // Several names can map to one streamable, so Contains drops repeats. For
                        // example, typing "rock" matches both "Rock_A" and "ROCK_A" but lists
                        // their shared streamable once.
                        if (pair.Key.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 && !found.Contains(pair.Value))
                        {
                            found.Add(pair.Value);
                        }
                    }
                }
            }
            Results.BeginUpdate();
            Results.Items.Clear();
            Results.Items.AddRange(found.ToArray());
            Results.EndUpdate();
        }

        private void SelectItem()
        {
            Streamable streamable = Results.SelectedItem as Streamable;
            // With no selection, Enter falls back to the first result, so typing and pressing
            // Enter picks the top match.
            if (streamable == null && Results.Items.Count > 0)
            {
                streamable = (Streamable)Results.Items[0];
            }
            if (streamable != null && OnItemSelectedCb != null)
            {
                OnItemSelectedCb(streamable);
            }
        }
    }
}

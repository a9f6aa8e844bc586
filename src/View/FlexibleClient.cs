/*
 * Opens one scene in a window and runs the jobs on it. The constructor links the Scene and a new
 * MainController to each other and to this window, builds the menus and the filter strip, and has
 * ViewLayoutManager fill a panel with views. Menu actions either go through the controller (undo,
 * redo, frame jumps) or start a background thread that reports through a ProgressView and returns
 * to the UI thread with BeginInvoke. The static SaveCapture, LoadCapture and OpenCapture do the
 * file work. OpenCapture must load the scene, build and show the window, replay devices and entity
 * types to the controller, and only then set frame 0.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Windows.Forms;
using StreamingVisualize.Controller;
using StreamingVisualize.Model;
using StreamingVisualize.View.Components;

namespace StreamingVisualize.View
{
    /// <summary>
    /// The window of one scene, from a capture file or a live connection: the view layout, a
    /// filter strip and the menus for the jobs on the scene.
    /// </summary>
    public class FlexibleClient : Form
    {
        /// <summary>
        /// Builds the default layout and then the view hierarchy inside LayoutPanel, in that order,
        /// in the constructor.
        /// </summary>
        public ViewLayoutManager ViewLayoutManager = new ViewLayoutManager();
        /// <summary>
        /// Created per window in the constructor; every menu action and view goes through this
        /// instance.
        /// </summary>
        public MainController Controller;
        public Scene Scene;

        private Panel LayoutPanel = new Panel();
        /// <summary>
        /// The include and exclude patterns are read only when Apply filter is clicked, not while
        /// typing.
        /// </summary>
        private TextBox IncludeBox = new TextBox();
        private TextBox ExcludeBox = new TextBox();
        private ComboBox ModuleBox = new ComboBox();

        /// <summary>
        /// The scene, the controller and this window are linked to each other before
        /// CreateHierarchy receives the scene and the controller.
        /// </summary>
        public FlexibleClient(Scene scene, string title)
        {
            this.Scene = scene;
            Controller = new MainController();
            Controller.Scene = scene;
            Controller.ClientWindow = this;
            scene.controller = Controller;

            Text = "StreamingVisualize - " + title;
            ClientSize = new Size(1280, 900);
            Menu = CreateMenu();

            LayoutPanel.Dock = DockStyle.Fill;
            // The fill panel is added before the strip because WinForms docks from the last
            // control in the collection back to the first. The strip takes the top first and the
            // panel fills what remains; in the other order the strip would cover the panel's top
            // edge.
            Controls.Add(LayoutPanel);
            Controls.Add(CreateFilterStrip());

            // The default layout must exist before CreateHierarchy builds controls from it.
            ViewLayoutManager.CreateDefaultLayout();
            ViewLayoutManager.CreateHierarchy(LayoutPanel, scene, Controller);
        }

        private MainMenu CreateMenu()
        {
            MainMenu menu = new MainMenu();
            menu.MenuItems.Add(new MenuItem("&File", new MenuItem[]
            {
                new MenuItem("&Save capture...", (sender, e) => SaveCaptureAs(), Shortcut.CtrlS),
                new MenuItem("&Close", (sender, e) => Close()),
            }));
            menu.MenuItems.Add(new MenuItem("&Edit", new MenuItem[]
            {
                new MenuItem("&Undo", (sender, e) => Controller.Undo(), Shortcut.CtrlZ),
                new MenuItem("&Redo", (sender, e) => Controller.Redo(), Shortcut.CtrlY),
            }));
            menu.MenuItems.Add(new MenuItem("&View", new MenuItem[]
            {
                new MenuItem("&Follow live", (sender, e) => FollowLive()),
                new MenuItem("&Delete history before current frame", (sender, e) => DeletePriorHistory()),
            }));
            menu.MenuItems.Add(new MenuItem("&Tools", new MenuItem[]
            {
                new MenuItem("&Analyze tests...", (sender, e) => AnalyzeTests()),
            }));
            return menu;
        }

        private Control CreateFilterStrip()
        {
            FlowLayoutPanel strip = new FlowLayoutPanel();
            strip.Dock = DockStyle.Top;
            strip.Height = 30;
            IncludeBox.Width = 200;
            ExcludeBox.Width = 200;
            ModuleBox.Width = 200;
            ModuleBox.DropDownStyle = ComboBoxStyle.DropDownList;
            // The list is rebuilt each time it drops down, so modules the scene gained since the
            // last fill appear.
            ModuleBox.DropDown += (sender, e) => FillModuleBox();
            FillModuleBox();
            Button apply = new Button();
            apply.Text = "Apply filter";
            apply.AutoSize = true;
            apply.Click += (sender, e) => ApplyFilter();
            strip.Controls.Add(new Label { Text = "Include:", AutoSize = true, Anchor = AnchorStyles.Left });
            strip.Controls.Add(IncludeBox);
            strip.Controls.Add(new Label { Text = "Exclude:", AutoSize = true, Anchor = AnchorStyles.Left });
            strip.Controls.Add(ExcludeBox);
            strip.Controls.Add(new Label { Text = "Module:", AutoSize = true, Anchor = AnchorStyles.Left });
            strip.Controls.Add(ModuleBox);
            strip.Controls.Add(apply);
            return strip;
        }

        /// <summary>
        /// Rebuilds the list as "(All modules)" followed by the scene's modules. It keeps the old
        /// selection if that item is still in the new list. Otherwise it falls back to item 0; for
        /// example, a selected module that is gone from the list becomes "(All modules)".
        /// </summary>
        private void FillModuleBox()
        {
            // Read before Clear, because clearing the items also drops the selection.
            object selected = ModuleBox.SelectedItem;
            ModuleBox.Items.Clear();
            ModuleBox.Items.Add("(All modules)");
            foreach (Module module in Scene.CreateModuleList())
            {
                ModuleBox.Items.Add(module);
            }
            ModuleBox.SelectedItem = (selected != null && ModuleBox.Items.Contains(selected)) ? selected : ModuleBox.Items[0];
        }

        /// <summary>
        /// An empty pattern means no pattern. A pattern that is no valid regular expression
        /// throws, and the error reaches the user through MainFrame.ThreadException.
        /// </summary>
        public void ApplyFilter()
        {
            // Empty text turns into null, so an empty box sets no pattern rather than an empty
            // one.
            Scene.Filter.ResourceNamePattern = IncludeBox.Text.Length > 0 ? IncludeBox.Text : null;
            Scene.Filter.ResourceNameExcludePattern = ExcludeBox.Text.Length > 0 ? ExcludeBox.Text : null;
            // The "(All modules)" entry is a string, not a Module, so "as" gives null for it.
            Scene.Filter.Module = ModuleBox.SelectedItem as Module;
            // The filter is updated before the controller is told, the same order the controller
            // tests use.
            Scene.Filter.Update();
            Controller.OnFilterChanged();
        }

        public void FollowLive()
        {
            Scene.FollowMode = true;
            // Jumps to the last frame; with 7 frames that is frame 6.
            Controller.SetToFrame(Scene.FrameCount - 1, true);
        }

        /// <summary>
        /// Deletes every frame before the current one and puts the views back on that same frame
        /// number.
        /// </summary>
        public void DeletePriorHistory()
        {
            // Read before locking, so the frame number is the one the user saw when choosing the
            // menu item.
            int frame = Scene.CurrentFrameNumber;
            // Both locks are taken, the scene first and then LockObj. This keeps a save (which
            // holds the scene) and painting views (which take LockObj) out while history is
            // removed. Other code that takes both locks must take them in this same order.
            lock (Scene)
            lock (Scene.LockObj)
            {
                Scene.DeletePriorHistory(frame);
            }
            // Called after the locks are released, so the views can take LockObj again while they
            // update.
            Controller.SetToFrame(frame, false);
        }

        /// <summary>
        /// Runs the test analysis on a background thread, with a progress window sized to the frame
        /// count. A failure becomes the report text, so a report window always opens.
        /// </summary>
        public void AnalyzeTests()
        {
            ProgressView progress = new ProgressView("Analyzing tests", Scene.FrameCount);
            Thread worker = new Thread(() =>
            {
                string report;
                try
                {
                    // LockObj is held for the whole analysis, so views that paint wait until it
                    // ends.
                    lock (Scene.LockObj)
                    {
                        report = Scene.AnalyzeAllTests(progress);
                    }
                }
                catch (Exception e)
                {
                    // The full exception goes to the console; the user sees only its message.
                    Console.WriteLine(e.ToString());
                    report = "Analysis failed: " + e.Message;
                }
                // The progress window and the report window belong to the UI thread, so they are
                // handled there through this form's BeginInvoke.
                BeginInvoke((Action)(() =>
                {
                    progress.Close();
                    ShowReport("Test analysis", report);
                }));
            });
            // A background thread does not keep the process alive after the windows close.
            worker.IsBackground = true;
            worker.Start();
            progress.Show(this);
        }

        private void ShowReport(string title, string text)
        {
            Form window = new Form();
            window.Text = title;
            window.ClientSize = new Size(900, 600);
            TextBox box = new TextBox();
            box.Multiline = true;
            box.ReadOnly = true;
            box.ScrollBars = ScrollBars.Both;
            box.WordWrap = false;
            box.Font = new Font(FontFamily.GenericMonospace, 9);
            box.Dock = DockStyle.Fill;
            // A multiline TextBox breaks lines only on CR LF, so bare "\n" line ends are converted
            // first.
            box.Text = text.Replace("\n", Environment.NewLine);
            window.Controls.Add(box);
            // Without this, the text shows fully selected when the box takes the focus as the
            // window opens.
            window.Shown += (sender, e) => box.Select(0, 0);
            window.Show(this);
        }

        private void SaveCaptureAs()
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = "StreamingVisualize capture (*.svz)|*.svz|All files (*.*)|*.*";
            // Cancelling the dialog returns before any thread or progress window is made.
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;

            string filename = dialog.FileName;
            ProgressView progress = new ProgressView("Saving " + filename, 10);
            Thread worker = new Thread(() =>
            {
                string error = null;
                try
                {
                    // A false result (for example an aborted save) and an exception each become a
                    // message. The message box is shown on the UI thread below.
                    if (!SaveCapture(Scene, filename, progress))
                        error = "The capture was not saved.";
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToString());
                    error = "The capture was not saved: " + e.Message;
                }
                BeginInvoke((Action)(() =>
                {
                    progress.Close();
                    if (error != null)
                        MessageBox.Show(this, error, "StreamingVisualize");
                }));
            });
            worker.IsBackground = true;
            worker.Start();
            progress.Show(this);
        }

        /// <summary>
        /// Writes the scene to a file beside filename and moves it into place only when the save
        /// finished, so an aborted or failed save leaves no capture under that name.
        /// </summary>
        public static bool SaveCapture(Scene scene, string filename, ProgressView progress)
        {
            // For example, "run.svz" is first written as "run.svz.part".
            string tempName = filename + ".part";
            try
            {
                // No using block here: the finally block below closes the writer, which has been
                // handed this stream.
                FileStream stream = new FileStream(tempName, FileMode.Create);
                VersionedWriter writer = new VersionedWriter(stream);
                try
                {
                    // The header goes to the raw file before the writer switches to a gzip stream
                    // over the same file. LoadCapture reads it back in the same order.
                    writer.WriteHeader();
                    writer.SetStream(new GZipStream(stream, CompressionMode.Compress));
                    // The abort test shows that an aborted ProgressView makes this save return
                    // false.
                    scene.ProgressView = progress;
                    // The save holds the scene itself: the views take LockObj while they paint, and
                    // the live feed and Delete history wait for the scene.
                    lock (scene)
                    {
                        scene.Serialize(writer);
                    }
                }
                finally
                {
                    // Closed even when Serialize throws, so the file is released before the outer
                    // finally block deletes it.
                    writer.Close();
                }
                if (scene.LastSaveSuccess)
                {
                    // File.Move fails if the target exists, so an older capture under that name is
                    // removed first; deleting a missing file is no error.
                    File.Delete(filename);
                    File.Move(tempName, filename);
                    // The scene takes the new name only after a save that succeeded.
                    scene.Filename = filename;
                }
                return scene.LastSaveSuccess;
            }
            finally
            {
                // After a successful move the temp file is already gone. After a failure or an
                // abort, this removes the partial file; the aborted-save test checks that the
                // folder stays empty.
                File.Delete(tempName);
            }
        }

        /// <summary>
        /// Reads a capture file into a new scene. A file that is no capture ends in the reader's
        /// exception.
        /// </summary>
        public static Scene LoadCapture(string filename)
        {
            Scene scene = new Scene();
            try
            {
                // The using block closes the file on success and on error alike.
                using (FileStream stream = File.OpenRead(filename))
                {
                    VersionedReader reader = new VersionedReader(scene, stream);
                    // A bad header throws here; the test expects a message starting with "Bad file
                    // header".
                    reader.ReadHeader();
                    // The compressed part is read through gzip over the same file stream, matching
                    // how SaveCapture wrote it.
                    if (reader.IsCompressed())
                    {
                        reader.SetStream(new GZipStream(stream, CompressionMode.Decompress));
                    }
                    reader.Read(scene);
                }
            }
            catch (Exception)
            {
                // The scene's playback thread would keep the program alive.
                scene.Playback.Terminate();
                // Rethrown with its stack trace after the playback thread is stopped.
                throw;
            }
            // Set only after a full read.
            scene.Filename = filename;
            return scene;
        }

        /// <summary>
        /// Shows the window of a loaded scene and sets its views to frame 0.
        /// </summary>
        public static FlexibleClient OpenCapture(string filename)
        {
            // If loading fails, LoadCapture has already stopped the playback thread; if the window
            // cannot be built, the catch block below stops it.
            Scene scene = LoadCapture(filename);
            FlexibleClient client;
            try
            {
                client = new FlexibleClient(scene, Path.GetFileName(filename));
            }
            catch (Exception)
            {
                scene.Playback.Terminate();
                throw;
            }
            // The views repaint through their window, so it is shown before they are told.
            client.Show();
            // Devices are registered and each entity type is passed to the controller before the
            // first frame is set, so the views know them when they draw frame 0.
            scene.RegisterAllDevices();
            foreach (KeyValuePair<int, EntityType> pair in scene.EntityTypes)
            {
                client.Controller.OnNewEntityType(pair.Key, pair.Value);
            }
            // FollowMode is left unset, so the opened capture stays at frame 0; the OpenCapture
            // test checks both.
            client.Controller.SetToFrame(0, false);
            return client;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Views are unregistered before the playback thread is stopped.
            ViewLayoutManager.UnregisterAll(Controller);
            Scene.Playback.Terminate();
            base.OnFormClosed(e);
        }
    }
}

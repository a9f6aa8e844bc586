/*
 * Turns tab-separated text lines from one TCP connection into calls on a Scene. Start runs
 * ReadLines on a background thread, and that thread only queues lines. ApplyPendingLines runs on
 * the client window's thread, empties the queue and passes each line to ApplyLine while holding
 * Scene.LockObj. ApplyLine decodes two events by hand; for any other line it picks a public Scene
 * method by name through reflection and converts the remaining fields with ReadArgument and its
 * helpers, which all advance one shared field index. When the stream ends or fails, the socket is
 * closed and the controller is told on the window's thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using StreamingVisualize.Model;

namespace StreamingVisualize.Controller
{
    /// <summary>
    /// Reads the events a game sends over one connection and applies them to the scene of one
    /// client window. A background thread reads the lines; they are applied on the window's
    /// thread, under the scene's lock, because applying them notifies the views.
    /// </summary>
    public class LiveConnection
    {
        /// <summary>
        /// Closed when reading ends and when the client window closes; closing it makes a blocked
        /// read fail.
        /// </summary>
        private TcpClient Client;
        private MainController Controller;
        private Scene Scene;
        /// <summary>
        /// Lines read but not yet applied. The reader thread and the window's thread both use it,
        /// so every access locks it.
        /// </summary>
        private Queue<string> Lines = new Queue<string>();

        public LiveConnection(TcpClient client, MainController controller)
        {
            this.Client = client;
            this.Controller = controller;
            this.Scene = controller.Scene;
            // Closing the window closes the socket, so ReadLine on the reader thread fails and its
            // loop ends through the catch.
            controller.ClientWindow.FormClosed += (sender, e) => client.Close();
        }

        public void Start()
        {
            Thread thread = new Thread(ReadLines);
            thread.Name = "Live Connection";
            // A background thread does not keep the process alive once the windows are gone.
            thread.IsBackground = true;
            thread.Start();
        }

        private void ReadLines()
        {
            try
            {
                // ReadLine returns null when the game closes the connection, which ends the loop
                // normally; a closed socket ends it through the catch instead.
                StreamReader reader = new StreamReader(Client.GetStream(), Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // The enqueue and the count check share this lock with the drain in
                    // ApplyPendingLines. A Count of 1 means the queue was empty, so the last
                    // posted call has already drained it and a new call must be posted.
                    lock (Lines)
                    {
                        Lines.Enqueue(line);
                        // One pending call drains everything queued until it runs.
                        if (Lines.Count == 1)
                            Controller.ClientWindow.BeginInvoke((Action)ApplyPendingLines);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Connection ended: " + e.Message);
            }
            // Reached both at the end of the stream and after a read error.
            Client.Close();
            try
            {
                // BeginInvoke throws InvalidOperationException once the window's handle is gone,
                // which the catch absorbs.
                Controller.ClientWindow.BeginInvoke((Action)Controller.MarkConnectionLost);
            }
            catch (InvalidOperationException)
            {
                // The window is closed already.
            }
        }

        /// <summary>
        /// While a save holds the scene, the lines stay queued and this call is tried again later,
        /// so the window's thread stays free.
        /// </summary>
        private void ApplyPendingLines()
        {
            // Monitor.TryEnter returns false at once instead of blocking the window's thread until
            // the holder releases the Scene object.
            if (!Monitor.TryEnter(Scene))
            {
                // After a 100 ms delay the call is posted back to the window's thread. The queue
                // is left as it is, so lines that arrive meanwhile find it non-empty, post
                // nothing, and are applied by this retry.
                Task.Delay(100).ContinueWith(task => Controller.ClientWindow.BeginInvoke((Action)ApplyPendingLines));
                return;
            }
            try
            {
                string[] lines;
                lock (Lines)
                {
                    // The lines are copied and cleared under the queue lock and applied after it
                    // is released, so the reader thread can keep queuing while the scene is
                    // updated.
                    lines = Lines.ToArray();
                    Lines.Clear();
                }
                // One lock is held for the whole batch, so no other holder of Scene.LockObj runs
                // between two lines of the same batch.
                lock (Scene.LockObj)
                {
                    foreach (string line in lines)
                    {
                        ApplyLine(line);
                    }
                }
            }
            finally
            {
                // Released in finally so that an exception cannot leave the Scene object held.
                Monitor.Exit(Scene);
            }
        }

        /// <summary>
        /// Field 0 names the Scene method, the other fields are its arguments. A line that names
        /// no method, or whose fields do not convert, is logged and skipped.
        /// </summary>
        public void ApplyLine(string line)
        {
            // Blank lines are ignored.
            if (line.Length == 0)
                return;

            // For the line "Foo\t3\t1.5", fields[0] is "Foo" and fields 1 and 2 are the arguments.
            string[] fields = line.Split('\t');
            try
            {
                // These two events fill a frame object and add a volume to the present frame, so
                // they are not a single Scene method call and are decoded by hand.
                switch (fields[0])
                {
                    case "BeginNewFrame":
                        ApplyBeginNewFrame(fields);
                        return;
                    case "StreamingVolume":
                        ApplyStreamingVolume(fields);
                        return;
                }

                // Overloads share a name. Each is tried in the order GetMethods returns them, and
                // the first whose parameters convert and use up every field is called.
                foreach (MethodInfo method in typeof(Scene).GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    object[] args;
                    if (method.Name == fields[0] && TryConvertArguments(method.GetParameters(), fields, out args))
                    {
                        // An exception thrown inside the Scene method arrives wrapped in a
                        // TargetInvocationException, which the catch below unwraps.
                        method.Invoke(Scene, args);
                        // After client info arrives, the controller gets the address the scene now
                        // holds in RestIP.
                        if (method.Name == "SetClientInfo")
                            Controller.SetPlaybackIP(Scene.RestIP);
                        return;
                    }
                }
                // No method matched both the name and the fields.
                Console.WriteLine("Skipped event: " + line);
            }
            catch (Exception e)
            {
                // Unwrapped so that the log shows the Scene method's own message rather than the
                // reflection wrapper's.
                Exception inner = (e is TargetInvocationException) ? e.InnerException : e;
                Console.WriteLine("Failed event: " + line + " - " + inner.Message);
            }
        }

        /// <summary>
        /// The count check adds up to 20 fields: the name, time, three vectors of 3 floats, three
        /// floats and two more vectors of 3, so 1 + 1 + 9 + 3 + 6 = 20.
        /// </summary>
        private void ApplyBeginNewFrame(string[] fields)
        {
            // time, three camera vectors, FovV, FovH, FarClip and two streaming camera vectors
            if (fields.Length != 20)
                throw new FormatException("BeginNewFrame takes 19 values");
            // Index 1 skips the event name. Each Read helper reads at field and moves it on, so
            // the assignments below must follow the field order of the line.
            int field = 1;
            // The frame from Scene.BeginNewFrame is filled in first, and MarkNewFrame runs only
            // after every field is set.
            Frame frame = Scene.BeginNewFrame();
            frame.Time = ReadFloat(fields, ref field);
            frame.CamPos = ReadVector(fields, ref field);
            frame.CamDir = ReadVector(fields, ref field);
            frame.CamUp = ReadVector(fields, ref field);
            frame.FovV = ReadFloat(fields, ref field);
            frame.FovH = ReadFloat(fields, ref field);
            frame.FarClip = ReadFloat(fields, ref field);
            frame.StreamCamPos = ReadVector(fields, ref field);
            frame.StreamCamDir = ReadVector(fields, ref field);
            Scene.MarkNewFrame(Scene.PresentFrameNumber);
        }

        /// <summary>
        /// There is no count check here. Too few fields make a helper index past the array, and
        /// that exception reaches ApplyLine's catch; extra fields are ignored.
        /// </summary>
        private void ApplyStreamingVolume(string[] fields)
        {
            int field = 1;
            StreamingVolume volume = new StreamingVolume();
            volume.Type = (StreamingVolume.VolumeType)ReadInt(fields, ref field);
            volume.StreamVolPos = ReadVector(fields, ref field);
            volume.StreamVolDir = ReadVector(fields, ref field);
            volume.Radius = ReadFloat(fields, ref field);
            // The volume goes into the present frame, so it belongs to whichever frame the last
            // BeginNewFrame line started.
            Scene.GetPresentFrame().StreamingVolumes.Add(volume);
        }

        /// <summary>
        /// Returns false when any parameter fails to convert or when fields remain after the last
        /// parameter, so a method matches only a line with exactly the right number of fields.
        /// </summary>
        private bool TryConvertArguments(ParameterInfo[] parameters, string[] fields, out object[] args)
        {
            args = new object[parameters.Length];
            int field = 1;
            try
            {
                for (int i = 0; i < parameters.Length; i++)
                {
                    args[i] = ReadArgument(parameters[i].ParameterType, fields, ref field);
                }
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException || e is NotSupportedException)
            {
                // IndexOutOfRangeException means the line had too few fields, and
                // NotSupportedException means ReadArgument cannot read that parameter type. Any
                // other exception propagates to ApplyLine's catch.
                return false;
            }
            // A method taking (int, Vector16) reads 1 + 3 fields, so field ends at 5 and the line
            // must split into exactly 5 fields, the name included.
            return field == fields.Length;
        }

        /// <summary>
        /// Reads one argument of the given type starting at fields[field] and advances field by the
        /// number of fields used. Scalars, strings, ids and lists use one field, Vector16 uses
        /// three, and Box and Box16 use six.
        /// </summary>
        private object ReadArgument(Type type, string[] fields, ref int field)
        {
            if (type == typeof(int))
                return ReadInt(fields, ref field);
            if (type == typeof(long))
                return long.Parse(fields[field++], CultureInfo.InvariantCulture);
            if (type == typeof(float))
                return ReadFloat(fields, ref field);
            // Booleans arrive as integers; any non-zero value is true.
            if (type == typeof(bool))
                return ReadInt(fields, ref field) != 0;
            // Strings go through Scene.StringPool.GetString instead of being used as read.
            if (type == typeof(string))
                return Scene.StringPool.GetString(fields[field++]);
            // Modules and streamables arrive as integer ids and are looked up in the scene.
            if (type == typeof(Model.Module))
                return Scene.GetModule(ReadInt(fields, ref field));
            if (type == typeof(Streamable))
                return Scene.GetStreamable(ReadInt(fields, ref field));
            if (type == typeof(Vector16))
                return ReadVector16(fields, ref field);
            // Object initializers run in order, so BoxMin takes the next three fields and BoxMax
            // the three after them.
            if (type == typeof(Box))
                return new Box { BoxMin = ReadVector(fields, ref field), BoxMax = ReadVector(fields, ref field) };
            if (type == typeof(Box16))
                return new Box16 { BoxMin = ReadVector16(fields, ref field), BoxMax = ReadVector16(fields, ref field) };
            if (type == typeof(List<int>))
            {
                List<int> list = new List<int>();
                // A list is a single field of comma-separated numbers. Empty entries are dropped,
                // so "3,,7" gives [3, 7] and an empty field gives an empty list.
                foreach (string number in fields[field++].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    list.Add(int.Parse(number, CultureInfo.InvariantCulture));
                }
                return list;
            }
            // TryConvertArguments catches this and rejects the overload.
            throw new NotSupportedException(type.Name);
        }

        private static int ReadInt(string[] fields, ref int field)
        {
            // The invariant culture makes numbers parse the same under any system locale.
            return int.Parse(fields[field++], CultureInfo.InvariantCulture);
        }

        private static short ReadShort(string[] fields, ref int field)
        {
            // A value outside -32768..32767 throws OverflowException, which rejects the overload.
            return short.Parse(fields[field++], CultureInfo.InvariantCulture);
        }

        private static float ReadFloat(string[] fields, ref int field)
        {
            // With the invariant culture, "1.5" parses with a dot whatever the system's decimal
            // separator is.
            return float.Parse(fields[field++], CultureInfo.InvariantCulture);
        }

        private static Vector ReadVector(string[] fields, ref int field)
        {
            // The initializer reads X, Y and Z from three consecutive fields, left to right.
            return new Vector { X = ReadFloat(fields, ref field), Y = ReadFloat(fields, ref field), Z = ReadFloat(fields, ref field) };
        }

        private static Vector16 ReadVector16(string[] fields, ref int field)
        {
            // C# evaluates arguments left to right, so the three shorts are read in the order of
            // the constructor's parameters.
            return new Vector16(ReadShort(fields, ref field), ReadShort(fields, ref field), ReadShort(fields, ref field));
        }
    }
}

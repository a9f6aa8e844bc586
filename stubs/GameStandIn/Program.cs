// Stands in for the game, which is not available here: streams an events file to the program and prints what the program sends back.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace GameStandIn
{
    public static class Program
    {
        private static readonly object ConsoleLock = new object();

        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: GameStandIn <port> <events-file> <rest-port>");
                return 2;
            }

            int port = int.Parse(args[0], CultureInfo.InvariantCulture);
            string eventsFile = args[1];
            int restPort = int.Parse(args[2], CultureInfo.InvariantCulture);

            string[] lines = File.ReadAllLines(eventsFile, Encoding.UTF8);

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + restPort.ToString(CultureInfo.InvariantCulture) + "/");
            listener.Start();
            Thread restThread = new Thread(() => ServeRest(listener));
            restThread.IsBackground = true;
            restThread.Start();
            Log("rest listening on 127.0.0.1:" + restPort.ToString(CultureInfo.InvariantCulture));

            TcpClient client = Connect(port);
            if (client == null)
            {
                Log("could not connect to 127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture));
                listener.Close();
                return 1;
            }
            Log("connected to 127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture));

            NetworkStream stream = client.GetStream();
            Send(stream, "SetClientInfo\tRelease\tStandIn\t127.0.0.1\t127.0.0.1:" + restPort.ToString(CultureInfo.InvariantCulture));

            int sent = 0;
            try
            {
                foreach (string rawLine in lines)
                {
                    string line = rawLine.TrimEnd('\r');
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    Send(stream, line);
                    sent++;
                    if (line.StartsWith("BeginNewFrame", StringComparison.Ordinal))
                    {
                        Thread.Sleep(150);
                    }
                }
                Log("sent " + sent.ToString(CultureInfo.InvariantCulture) + " lines");
            }
            catch (IOException ex)
            {
                Log("send failed after " + sent.ToString(CultureInfo.InvariantCulture) + " lines: " + ex.Message);
            }

            while (Console.In.ReadLine() != null)
            {
            }

            Log("closing");
            client.Close();
            listener.Close();
            return 0;
        }

        private static TcpClient Connect(int port)
        {
            for (int attempt = 0; attempt < 50; attempt++)
            {
                TcpClient client = new TcpClient();
                try
                {
                    client.Connect(IPAddress.Loopback, port);
                    return client;
                }
                catch (SocketException)
                {
                    client.Close();
                    Thread.Sleep(200);
                }
            }
            return null;
        }

        private static void Send(NetworkStream stream, string line)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        private static void ServeRest(HttpListener listener)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                string body;
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                Log("rest " + context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + body);

                context.Response.StatusCode = 200;
                context.Response.ContentLength64 = 0;
                context.Response.Close();
            }
        }

        private static void Log(string message)
        {
            lock (ConsoleLock)
            {
                Console.Out.WriteLine(message);
                Console.Out.Flush();
            }
        }
    }
}

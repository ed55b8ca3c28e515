/*
 * Starts stubs/taobao_site.py under python3 as a local HTTP server and makes it the process-wide
 * default WebRequest proxy. The constructor finds the script, takes a free port, starts the
 * process and waits until the port accepts connections before setting the proxy; Dispose kills the
 * process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TalnoBex.TaoBaoSearch.Tests
{
    /// <summary>Runs stubs/taobao_site.py on a free port for the tests and sends every WebRequest through it.</summary>
    public class StandInSite : IDisposable
    {
        readonly Process process;

        public StandInSite()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the output folder to the one holding the script, which becomes the
            // working directory for its relative path.
            while (!File.Exists(Path.Combine(root, "stubs", "taobao_site.py")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            process = Process.Start(new ProcessStartInfo("python3", "stubs/taobao_site.py " + port)
            {
                WorkingDirectory = root,
                UseShellExecute = false
            });
            // Polls every 200 ms; gives up after 60 seconds or once the script has exited.
            for (DateTime end = DateTime.Now.AddSeconds(60); ; Thread.Sleep(200))
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) break;
                }
                catch (SocketException)
                {
                    if (process.HasExited || DateTime.Now > end)
                        throw new InvalidOperationException("the stand-in site did not start");
                }
            }
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
        }

        public void Dispose()
        {
            process.Kill();
        }
    }
}

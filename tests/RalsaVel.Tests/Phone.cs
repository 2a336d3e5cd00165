/*
 * Runs the app stubs as child processes for the integration tests. Phone starts the device stub,
 * writes commands to its standard input and gathers standard output into a buffer that Expect
 * scans forward from a cursor. Backend starts a pyftpdlib FTP server and the server stub on
 * loopback ports picked by Repo.FreePort. It writes Seed to a file each time the server starts and
 * can query the API as the seeded user. Repo finds the repository root, launches built programs
 * from the same build configuration as the tests, and supplies temp directories, free ports and
 * port waits. Tests create the Backend first and pass its Url to the Phone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using SQLite;
using Xunit;

namespace RalsaVel.Tests
{
    /// <summary>
    /// The app on the device stand-in, run as the user runs it: commands typed in, the screen read back.
    /// </summary>
    public sealed class Phone : IDisposable
    {
        readonly Process process;
        /// <summary>
        /// Filled from the output event's thread and read by Expect, so every access takes a lock
        /// on it.
        /// </summary>
        readonly StringBuilder output = new StringBuilder();
        /// <summary>
        /// Offset into output where the next Expect starts searching; it only moves forward.
        /// </summary>
        int cursor;

        public string DataDirectory { get; }

        public Phone(string server, string dataDirectory = null)
        {
            // A fresh temp directory per phone by default keeps each test's app database apart.
            DataDirectory = dataDirectory ?? Repo.NewTempDirectory("phone");
            process = Repo.Start("stubs/Device", "Device.dll", "--server", server, "--data", DataDirectory);
            process.OutputDataReceived += (s, e) =>
            {
                // A null line marks the end of the stream and is not stored.
                if (e.Data != null)
                {
                    lock (output)
                    {
                        output.AppendLine(e.Data);
                    }
                }
            };
            // Reading starts only after the handler is attached, so no line is dropped.
            process.BeginOutputReadLine();
        }

        public string Output
        {
            get { lock (output) { return output.ToString(); } }
        }

        /// <summary>Types one command line at the device.</summary>
        public Phone Do(string command)
        {
            // Flushed at once so the device gets the command now. Do does not wait for any output;
            // chained calls only queue lines.
            process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
            return this;
        }

        /// <summary>Waits until the device prints the text after what earlier waits matched; returns what came before it.</summary>
        public string Expect(string text, int seconds = 60)
        {
            // Polls every 50 ms until the deadline. Example: with output "abcXdefX" and cursor 0,
            // Expect("X") returns "abc" and moves the cursor to 4; a second Expect("X") returns
            // "def" and moves it to 8.
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                lock (output)
                {
                    var s = output.ToString();
                    int at = s.IndexOf(text, cursor, StringComparison.Ordinal);
                    if (at >= 0)
                    {
                        var before = s.Substring(cursor, at - cursor);
                        cursor = at + text.Length;
                        return before;
                    }
                }
                // The exit check comes after the scan, so text printed just before the process
                // exited is still matched.
                if (process.HasExited)
                {
                    break;
                }
                Thread.Sleep(50);
            }
            // The message shows the output from up to 200 characters before the cursor onward, so
            // the last match is shown in context.
            throw new Xunit.Sdk.XunitException($"the device did not show \"{text}\"; it printed:\n{Output.Substring(Math.Max(0, cursor - 200))}");
        }

        /// <summary>Logs in with the seeded user, waits for the site list and returns what showed before it.</summary>
        public string LogIn()
        {
            // Uses the seeded user's credentials, the same ones Backend.Get uses.
            Do("type Email tech@example.com").Do("type Password survey123").Do("tap Submit");
            return Expect("== Vantage Point - Site List [POsPage]");
        }

        /// <summary>Reads the app's database until the value is done, for at most 30 s, and returns the last value read.</summary>
        public T Read<T>(Func<SQLiteConnection, T> read, Func<T, bool> done)
        {
            // Stops when done accepts the value or on the 301st read (i == 300), about 30 s at 100
            // ms apart; the caller must check the result itself.
            for (int i = 0; ; i++)
            {
                // A new read-only connection on each try so rows written by the app since the last
                // read are seen.
                using (var db = new SQLiteConnection(DatabasePath, SQLiteOpenFlags.ReadOnly))
                {
                    var value = read(db);
                    if (done(value) || i == 300)
                    {
                        return value;
                    }
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>The app's database file on this phone.</summary>
        public string DatabasePath => Directory.GetFiles(DataDirectory, "RalsaVel.db3", SearchOption.AllDirectories)
            .Single(p => Path.GetFileName(Path.GetDirectoryName(p)) == "files");

        /// <summary>Prints the screen and returns it.</summary>
        public string Screen()
        {
            Do("screen");
            // Waiting for the echoed command first moves the cursor past any older end marker, so
            // the returned text belongs to this screen.
            Expect("> screen");
            return Expect("== end ==");
        }

        public void Dispose()
        {
            try
            {
                if (!process.HasExited)
                {
                    // Quit is asked for first; the process tree is killed if it has not exited
                    // within 10 s.
                    Do("quit");
                    if (!process.WaitForExit(10000))
                    {
                        process.Kill(true);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// The backend stand-in and the FTP server on free loopback ports; the seed can be changed and the
    /// backend restarted with it, as when the office changes the data.
    /// </summary>
    public sealed class Backend : IDisposable
    {
        /// <summary>
        /// Both ports are chosen when the Backend is created and kept across restarts, so Url stays
        /// valid after StopServer and StartServer.
        /// </summary>
        readonly int port = Repo.FreePort();
        readonly int ftpPort = Repo.FreePort();
        Process server;
        Process ftp;
        readonly StringBuilder log = new StringBuilder();

        public string Url { get; }
        public string FtpDirectory { get; } = Repo.NewTempDirectory("ftp");
        /// <summary>
        /// Read once per Backend; a test may change it before calling StartServer again.
        /// </summary>
        public JObject Seed { get; } = JObject.Parse(File.ReadAllText(Path.Combine(Repo.Root, "stubs", "Server", "seed.json")));

        public Backend()
        {
            // Url ends with a slash, so API paths are appended without a leading one.
            Url = $"http://127.0.0.1:{port}/";
            StartFtp();
            StartServer();
        }

        public void StartFtp()
        {
            // The FTP user and password given here must match those passed to the server in
            // StartServer.
            ftp = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p {ftpPort} -d {FtpDirectory} -u ralsavel -P ftp-secret")
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true
            });
            // Waits until the FTP port accepts connections before the server that uploads to it is
            // started.
            Repo.WaitForPort(ftpPort);
        }

        public void StopFtp()
        {
            Stop(ftp);
        }

        /// <summary>Starts the backend on its port from the current Seed.</summary>
        public void StartServer()
        {
            // The seed file sits beside the FTP folder rather than inside it, named after it, and
            // is rewritten on each start so Seed changes take effect.
            var seedPath = Path.Combine(FtpDirectory, "..", Path.GetFileName(FtpDirectory) + "-seed.json");
            File.WriteAllText(seedPath, Seed.ToString());
            // The trailing slash is trimmed from Url for --urls.
            server = Repo.Start("stubs/Server", "Server.dll", "--urls", Url.TrimEnd('/'), $"--Seed={seedPath}",
                $"--Ftp:Url=ftp://127.0.0.1:{ftpPort}", $"--Ftp:Folder={FtpDirectory}", "--Ftp:User=ralsavel", "--Ftp:Password=ftp-secret");
            server.OutputDataReceived += (s, e) =>
            {
                if (e.Data != null)
                {
                    lock (log)
                    {
                        log.AppendLine(e.Data);
                    }
                }
            };
            server.BeginOutputReadLine();
            // Calls made after StartServer returns reach a listening server.
            Repo.WaitForPort(port);
        }

        /// <summary>Waits until the backend logs a line holding the text, and returns that line.</summary>
        public string ExpectLog(string text, int seconds = 60)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            // A do-while, so the log is checked at least once even with a zero timeout.
            do
            {
                lock (log)
                {
                    // The whole log is searched each time, so a line logged before this call also
                    // matches, and the first matching line is returned.
                    var line = log.ToString().Split('\n').FirstOrDefault(c => c.Contains(text));
                    if (line != null)
                    {
                        return line.TrimEnd('\r');
                    }
                }
                Thread.Sleep(50);
            }
            while (DateTime.UtcNow < until);
            throw new Xunit.Sdk.XunitException($"the backend did not log \"{text}\"; it logged:\n{log}");
        }

        /// <summary>How many lines the backend logged that hold the text.</summary>
        public int CountLog(string text)
        {
            lock (log)
            {
                return log.ToString().Split('\n').Count(c => c.Contains(text));
            }
        }

        /// <summary>A call to the backend as the seeded user, as the app makes it.</summary>
        public string Get(string path)
        {
            // Every call logs in afresh and sends the access token as a Bearer header. The
            // blocking .Result calls throw if the request fails, which fails the test.
            using (var http = new HttpClient())
            {
                var login = http.PostAsync(Url + "api/accounts/PostAuthenticate",
                    new StringContent("{\"email\":\"tech@example.com\",\"password\":\"survey123\"}", Encoding.UTF8, "application/json")).Result;
                var token = JObject.Parse(login.Content.ReadAsStringAsync().Result)["access_token"];
                http.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
                return http.GetStringAsync(Url + path).Result;
            }
        }

        public void StopServer()
        {
            Stop(server);
        }

        /// <summary>
        /// Kills the whole process tree and waits for it to end. Exceptions are ignored, so Dispose
        /// also gets past a process that StopServer already stopped.
        /// </summary>
        static void Stop(Process p)
        {
            try
            {
                p.Kill(true);
                p.WaitForExit();
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            Stop(server);
            Stop(ftp);
        }
    }

    static class Repo
    {
        public static readonly string Root = FindRoot();

        /// <summary>The picture the tests give the camera and the gallery.</summary>
        public static readonly string Picture = Path.Combine(Root, "RalsaVel", "src", "ImageResources", "5mb.jpg");

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test binaries to the first folder holding RalsaVel.sln; with none,
            // dir becomes null and the loop throws.
            while (!File.Exists(Path.Combine(dir.FullName, "RalsaVel.sln")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }

        /// <summary>Starts a project's built program with the same configuration as the tests.</summary>
        public static Process Start(string project, string dll, params string[] args)
        {
            // For a base directory such as ".../bin/Debug/net10.0/", trimming the separator and
            // taking the parent's name gives "Debug".
            var config = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            // The stub is run from root/project/bin/config/net10.0, so it must have been built in
            // the same configuration as the tests.
            info.ArgumentList.Add(Path.Combine(Root, project, "bin", config, "net10.0", dll));
            foreach (var a in args)
            {
                info.ArgumentList.Add(a);
            }
            var p = Process.Start(info);
            // Standard error is copied to the test console and read asynchronously, so a full
            // error pipe cannot stall the child.
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) Console.Error.WriteLine(e.Data); };
            p.BeginErrorReadLine();
            return p;
        }

        public static string NewTempDirectory(string name)
        {
            // The GUID in "N" form makes the name unique per call.
            var dir = Path.Combine(Path.GetTempPath(), "ralsavel-test-" + name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose an unused port, which is read back and released.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static void WaitForPort(int port)
        {
            // Up to 600 tries 50 ms apart, about 30 s, before giving up.
            for (int i = 0; i < 600; i++)
            {
                try
                {
                    using (var c = new TcpClient())
                    {
                        c.Connect(IPAddress.Loopback, port);
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(50);
                }
            }
            throw new Xunit.Sdk.XunitException($"nothing answered on port {port}");
        }
    }
}

// Stand-in for the Android phone: starts the head's launcher activity as Android does (the class
// marked [Activity(MainLauncher = true)]), runs the UI thread, prints the screen as text and takes
// the user's input from stdin, one command a line, so a script can be piped in.
//   dotnet run --project stubs/Device -- [--server http://127.0.0.1:5080/] [--data DIR]
using System;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;

namespace Stubs
{
    public static class DeviceProgram
    {
        public static int Main(string[] args)
        {
            string server = null;
            string data = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--server" && i + 1 < args.Length)
                {
                    server = args[++i];
                }
                else if (args[i] == "--data" && i + 1 < args.Length)
                {
                    data = args[++i];
                }
                else
                {
                    Console.Error.WriteLine("usage: Device [--server URL] [--data DIR]");
                    return 2;
                }
            }
            if (server != null)
            {
                // The app appends its paths to the URL, so it keeps its trailing slash.
                RalsaVel.Service.WebServiceConstants.URL = server.EndsWith("/") ? server : server + "/";
            }
            if (data != null)
            {
                Phone.DataDirectory = Path.GetFullPath(data);
            }
            Directory.CreateDirectory(Phone.DataDirectory);
            Console.Error.WriteLine($"[device] server {RalsaVel.Service.WebServiceConstants.URL}, data {Phone.DataDirectory}");

            Phone.Print = Output.Line;
            UiThread.UnhandledException = Output.Exception;
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Console.Error.WriteLine($"[device] crash: {e.ExceptionObject}");
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) => Console.Error.WriteLine($"[device] unobserved: {e.Exception}");

            Type launcher = FindLauncher();
            if (launcher == null)
            {
                Console.Error.WriteLine("[device] the head declares no [Activity(MainLauncher = true)]");
                return 1;
            }

            var stop = new CancellationTokenSource();
            var ui = new Thread(() => UiThread.Run(stop.Token)) { Name = "main", IsBackground = true };
            ui.Start();

            var console = new DeviceConsole();
            console.Start(launcher);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (!console.Execute(line))
                {
                    break;
                }
            }
            console.Stop();
            stop.Cancel();
            Console.Out.Flush();
            // The app's timers and services would keep a process alive; the phone is switched off.
            Environment.Exit(0);
            return 0;
        }

        /// <summary>
        /// The launcher activity, read as Android reads the manifest that the [Activity] attributes
        /// of the head assembly make.
        /// </summary>
        static Type FindLauncher()
        {
            var head = typeof(RalsaVel.Droid.Resource).Assembly;
            return head.GetTypes().FirstOrDefault(t => t.CustomAttributes.Any(a =>
                a.AttributeType.Name == "ActivityAttribute"
                && a.NamedArguments.Any(n => n.MemberName == "MainLauncher" && Equals(n.TypedValue.Value, true))));
        }
    }

    /// <summary>
    /// Everything the phone shows goes through here: the screen, the command echo and the lines
    /// the phone prints ([toast], [launch], ...). What was printed since the last command is kept
    /// for `wait`.
    /// </summary>
    static class Output
    {
        static readonly object gate = new object();
        static readonly StringBuilder recent = new StringBuilder();

        public static void Line(string text)
        {
            lock (gate)
            {
                Console.Out.WriteLine(text);
                recent.AppendLine(text);
            }
        }

        /// <summary>The command as typed: printed, but not something `wait` looks for.</summary>
        public static void Echo(string command)
        {
            lock (gate)
            {
                Console.Out.WriteLine("> " + command);
            }
        }

        /// <summary>An exception that the app let through on the UI thread (Android would crash).</summary>
        public static void Exception(Exception e)
        {
            Line($"[exception] {e.GetType().Name}: {e.Message}");
            Console.Error.WriteLine(e);
        }

        public static void ForgetRecent()
        {
            lock (gate)
            {
                recent.Clear();
            }
        }

        /// <summary>True when text was printed since the last command; what came before it is then forgotten.</summary>
        public static bool TakeRecent(string text)
        {
            lock (gate)
            {
                string all = recent.ToString();
                int at = all.IndexOf(text, StringComparison.Ordinal);
                if (at < 0)
                {
                    return false;
                }
                recent.Remove(0, at + text.Length);
                return true;
            }
        }
    }

    /// <summary>Runs work on the UI thread and waits for it, as a touch on the screen would.</summary>
    static class Ui
    {
        static readonly TimeSpan notResponding = TimeSpan.FromSeconds(60);

        public static void Run(Action action)
        {
            Run<object>(() =>
            {
                action();
                return null;
            });
        }

        public static T Run<T>(Func<T> func)
        {
            if (UiThread.IsCurrent)
            {
                return func();
            }
            T result = default(T);
            ExceptionDispatchInfo error = null;
            var done = new ManualResetEventSlim();
            UiThread.Post(() =>
            {
                try
                {
                    result = func();
                }
                catch (Exception e)
                {
                    error = ExceptionDispatchInfo.Capture(e);
                }
                finally
                {
                    done.Set();
                }
            });
            if (!done.Wait(notResponding))
            {
                throw new TimeoutException("the app is not responding (the UI thread is busy)");
            }
            error?.Throw();
            return result;
        }

        /// <summary>
        /// Waits until the app has done what the last input started: the UI queue stays empty for a
        /// moment, and timers started meanwhile (Task.Delay, HTTP timeouts of requests in flight)
        /// are done, for at most a few seconds; `wait` is there for longer work.
        /// </summary>
        public static void Settle(long timersBefore)
        {
            var started = DateTime.UtcNow;
            int quietFor = 0;
            while (quietFor < 250)
            {
                Thread.Sleep(50);
                double elapsed = (DateTime.UtcNow - started).TotalSeconds;
                if (elapsed > 10)
                {
                    return;
                }
                bool idle = Run(() => UiThread.IsIdle);
                bool timersDone = elapsed > 4 || Timer.ActiveCount <= timersBefore;
                quietFor = idle && timersDone ? quietFor + 50 : 0;
            }
        }
    }
}

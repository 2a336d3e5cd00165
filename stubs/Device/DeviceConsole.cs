// Stand-in for the Android phone's touch screen, keys and sensors: the commands a user (or a test
// script) types, one a line. Each one that touches the app runs on the UI thread; then the device
// waits for the app to settle and prints the screen when it changed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Maps;

namespace Stubs
{
    /// <summary>
    /// Turns each command line into a touch, key or sensor change on the running app, then prints
    /// the screen as text. Execute holds the busy lock for the whole command: it prints any change
    /// the app made since the last command, echoes the line, runs the verb on the UI thread through
    /// Ui.Run, and prints a non-null complaint as a line starting with "?". It then waits in
    /// Ui.Settle against the timer count taken before the command and prints the screen if its text
    /// changed. A background watcher prints changes between commands, but only when it gets the
    /// lock and the UI queue is empty.
    /// </summary>
    class DeviceConsole
    {
        /// <summary>Held while a command runs, so the screen watcher keeps out of its way.</summary>
        readonly object busy = new object();
        static readonly string[] verbs =
        {
            "screen", "tap", "type", "pick", "toggle", "row", "refresh", "menu", "back", "answer", "wait", "map", "draw",
            "gps", "compass", "camera", "gallery", "deny", "allow", "offline", "online", "sleep", "resume", "quit",
        };

        /// <summary>The commands that touch the screen below a dialog.</summary>
        static readonly string[] screenVerbs = { "tap", "type", "pick", "toggle", "row", "refresh", "menu", "map", "draw" };

        Screen screen;
        string shown;
        long touches;
        volatile bool stopped;

        public void Start(Type launcher)
        {
            lock (busy)
            {
                long timers = Timer.ActiveCount;
                Ui.Run(() =>
                {
                    Dialogs.Listen();
                    AndroidSystem.Launch(launcher);
                });
                Ui.Settle(timers);
                Show(false);
            }
            new Thread(Watch) { IsBackground = true, Name = "screen" }.Start();
        }

        public void Stop()
        {
            lock (busy)
            {
                Ui.Settle(Timer.ActiveCount);
                Show(false);
                stopped = true;
            }
        }

        /// <summary>Prints the screen when the app changes it between commands (a sync finishing, a timer).</summary>
        void Watch()
        {
            while (!stopped)
            {
                Thread.Sleep(500);
                if (!Monitor.TryEnter(busy))
                {
                    continue;
                }
                try
                {
                    if (!stopped && UiThread.IsIdle)
                    {
                        Show(false);
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine($"[device] screen: {e.Message}");
                }
                finally
                {
                    Monitor.Exit(busy);
                }
            }
        }

        /// <summary>Reads the screen and prints it when it changed, or always.</summary>
        void Show(bool always)
        {
            screen = Ui.Run(Screen.Capture);
            string text = screen.Text;
            if (always || text != shown)
            {
                shown = text;
                Output.Line(text.TrimEnd('\n', '\r'));
            }
        }

        /// <summary>Runs one command line; false on `quit`.</summary>
        public bool Execute(string line)
        {
            line = line.Trim();
            if (line.Length == 0)
            {
                return true;
            }
            string verb = line.Split(' ')[0].ToLowerInvariant();
            string rest = line.Substring(verb.Length).Trim();
            lock (busy)
            {
                try
                {
                    // What the app changed since is printed first: the command acts on that screen.
                    if (verb != "screen")
                    {
                        Show(false);
                    }
                    Output.Echo(line);
                    if (!verbs.Contains(verb))
                    {
                        Output.Line("?");
                        return true;
                    }
                    if (verb == "quit")
                    {
                        return false;
                    }
                    if (verb == "wait")
                    {
                        Wait(rest);
                        return true;
                    }
                    if (verb == "screen")
                    {
                        Show(true);
                        return true;
                    }
                    Output.ForgetRecent();
                    long timers = Timer.ActiveCount;
                    string complaint = Ui.Run(() => Run(verb, rest));
                    if (complaint != null)
                    {
                        Output.Line(complaint.Length == 0 ? "?" : "? " + complaint);
                    }
                    Ui.Settle(timers);
                    Show(false);
                }
                catch (TimeoutException e)
                {
                    Output.Line("? " + e.Message);
                }
                catch (Exception e)
                {
                    Output.Exception(e);
                }
            }
            return true;
        }

        /// <summary>`wait TEXT [SECONDS]`: until the screen or what was printed since the last command shows TEXT.</summary>
        void Wait(string rest)
        {
            double seconds = 20;
            string[] words = rest.Split(' ');
            if (words.Length > 1 && TryNumber(words.Last(), out double given))
            {
                seconds = given;
                rest = rest.Substring(0, rest.LastIndexOf(' ')).Trim();
            }
            if (rest.Length == 0)
            {
                Output.Line("?");
                return;
            }
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                try
                {
                    Show(false);
                }
                catch (TimeoutException e)
                {
                    Output.Line("? " + e.Message);
                }
                if (shown.Contains(rest) || Output.TakeRecent(rest))
                {
                    Output.ForgetRecent();
                    return;
                }
                if (DateTime.UtcNow > deadline)
                {
                    Output.Line("[wait] timed out: " + rest);
                    return;
                }
                Thread.Sleep(200);
            }
        }

        /// <summary>Runs a command on the UI thread; returns what went wrong, or null.</summary>
        string Run(string verb, string rest)
        {
            if (Dialogs.Top != null && screenVerbs.Contains(verb))
            {
                // While a dialog is open only its buttons can be pressed.
                return verb == "tap" && Dialogs.Answer(rest) ? null : "an alert is open: answer it first";
            }
            switch (verb)
            {
                case "tap":
                    return Tap(rest);
                case "type":
                    return Type(rest);
                case "pick":
                    return Pick(rest);
                case "toggle":
                    return Toggle(rest);
                case "row":
                    return Row(rest);
                case "refresh":
                    return Refresh(rest);
                case "answer":
                    return Dialogs.Top == null ? "no alert is open" : Dialogs.Answer(rest) ? null : $"the alert has no button '{rest}'";
                case "menu":
                    if (screen.Flyout == null)
                    {
                        return "this screen has no menu";
                    }
                    screen.Flyout.IsPresented = true;
                    return null;
                case "back":
                    if (Dialogs.Top != null)
                    {
                        Dialogs.CancelTop();
                    }
                    else
                    {
                        AndroidSystem.Back();
                    }
                    return null;
                case "map":
                    return MoveMap(rest);
                case "draw":
                    return Draw(rest);
                case "gps":
                    string[] position = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (position.Length != 2 || !TryNumber(position[0], out double latitude) || !TryNumber(position[1], out double longitude))
                    {
                        return "usage: gps LAT LON";
                    }
                    Phone.SetPosition(latitude, longitude);
                    return null;
                case "compass":
                    if (!TryNumber(rest, out double heading))
                    {
                        return "usage: compass DEGREES";
                    }
                    Phone.SetHeading(heading);
                    return null;
                case "camera":
                case "gallery":
                    if (rest.Length == 0)
                    {
                        return $"usage: {verb} FILE";
                    }
                    string file = Path.GetFullPath(rest);
                    if (!File.Exists(file))
                    {
                        Console.Error.WriteLine($"[device] {verb}: no file {file}");
                    }
                    if (verb == "camera")
                    {
                        Phone.CameraFile = file;
                    }
                    else
                    {
                        Phone.GalleryFile = file;
                    }
                    return null;
                case "deny":
                case "allow":
                    if (rest != "camera")
                    {
                        return $"usage: {verb} camera";
                    }
                    Phone.CameraPermission = verb == "allow";
                    return null;
                case "offline":
                case "online":
                    Phone.SetOnline(verb == "online");
                    return null;
                case "sleep":
                    AndroidSystem.Sleep();
                    return null;
                case "resume":
                    AndroidSystem.Resume();
                    return null;
            }
            return "";
        }

        string Tap(string target)
        {
            ScreenItem item = Find(target);
            if (item == null)
            {
                return $"nothing to tap: {target}";
            }
            switch (item.Target)
            {
                case VisualElement element when !element.IsEnabled:
                    return $"[{item.Number}] is disabled";
                case Button button:
                    IButtonController controller = button;
                    controller.SendPressed();
                    controller.SendReleased();
                    controller.SendClicked();
                    return null;
                case MenuItem menuItem:
                    ((IMenuItemController)menuItem).Activate();
                    return null;
                case Pin pin:
                    pin.SendMarkerClick();
                    return null;
                case View view:
                    var taps = view.GestureRecognizers.OfType<TapGestureRecognizer>().Where(g => g.NumberOfTapsRequired <= 1).ToList();
                    if (taps.Count == 0)
                    {
                        return $"[{item.Number}] does nothing when tapped";
                    }
                    foreach (var tap in taps)
                    {
                        tap.SendTapped(view);
                    }
                    return null;
            }
            return $"[{item.Number}] does nothing when tapped";
        }

        string Type(string rest)
        {
            string target = FirstWord(ref rest);
            ScreenItem item = Find(target, "entry", "editor", "search");
            switch (item?.Target)
            {
                case null:
                    return $"no field {target}";
                case VisualElement element when !element.IsEnabled:
                    return $"[{item.Number}] is disabled";
                case Entry entry:
                    // Completed is raised after every `type`, whereas on Android an Entry raises
                    // it only when the keyboard's action key is pressed; the search button below
                    // is pressed the same way.
                    TypeInto(entry, rest);
                    ((IEntryController)entry).SendCompleted();
                    return null;
                case Editor editor:
                    TypeInto(editor, rest);
                    editor.SendCompleted();
                    return null;
                case SearchBar search:
                    TypeInto(search, rest);
                    ((ISearchBarController)search).OnSearchButtonPressed();
                    return null;
            }
            return $"[{item.Number}] is not a text field";
        }

        /// <summary>Clears the field, then types the text a key at a time, as the keyboard does.</summary>
        static void TypeInto(InputView input, string value)
        {
            // Unlike an Android keyboard, which inserts at the cursor, this wipes the old text
            // first, so `type` replaces the whole value; the text then grows one character per
            // assignment, so TextChanged is raised for each step.
            input.Text = "";
            foreach (char c in value)
            {
                input.Text = (input.Text ?? "") + c;
            }
        }

        string Pick(string rest)
        {
            string target = FirstWord(ref rest);
            ScreenItem item = Find(target, "picker", "date", "time");
            switch (item?.Target)
            {
                case null:
                    return $"no picker {target}";
                case Picker picker:
                    var options = picker.Items.Select(Screen.Readable).ToList();
                    int index = options.IndexOf(Screen.Option(options, rest));
                    if (index < 0)
                    {
                        return $"[{item.Number}] has no option '{rest}'";
                    }
                    // The option is set directly and no list is shown, whereas tapping a Picker on
                    // Android opens a dialog to choose from.
                    picker.SelectedIndex = index;
                    return null;
                case DatePicker datePicker:
                    if (!DateTime.TryParse(rest, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
                    {
                        return $"not a date: {rest}";
                    }
                    // Set directly, with no calendar dialog as Android shows, and any time of day
                    // in the parsed text is dropped.
                    datePicker.Date = date.Date;
                    return null;
                case TimePicker timePicker:
                    if (!TimeSpan.TryParse(rest, CultureInfo.InvariantCulture, out TimeSpan time))
                    {
                        return $"not a time: {rest}";
                    }
                    timePicker.Time = time;
                    return null;
            }
            return $"[{item.Number}] is not a picker";
        }

        string Toggle(string rest)
        {
            ScreenItem item = Find(rest, "switch");
            switch (item?.Target)
            {
                case null:
                    return $"no switch {rest}";
                case VisualElement element when !element.IsEnabled:
                    return $"[{item.Number}] is disabled";
                case Switch toggle:
                    toggle.IsToggled = !toggle.IsToggled;
                    return null;
            }
            return $"[{item.Number}] is not a switch";
        }

        string Row(string rest)
        {
            string target = FirstWord(ref rest);
            ScreenItem item = Find(target, "list");
            if (!(item?.Target is ListView list))
            {
                return $"no list {target}";
            }
            if (!int.TryParse(rest, out int number) || number < 1)
            {
                return "usage: row LIST ROW";
            }
            var cell = Screen.ListRows(list).Skip(number - 1).FirstOrDefault();
            if (cell == null)
            {
                return $"list [{item.Number}] has no row {number}";
            }
            list.NotifyRowTapped(number - 1, cell);
            return null;
        }

        string Refresh(string rest)
        {
            ScreenItem item = Find(rest, "list");
            if (!(item?.Target is ListView list))
            {
                return $"no list {rest}";
            }
            if (!list.IsPullToRefreshEnabled || !list.RefreshAllowed)
            {
                return $"list [{item.Number}] cannot be pulled to refresh";
            }
            ((IListViewController)list).SendRefreshing();
            return null;
        }

        /// <summary>`map N LAT LON`: drags the map until LAT LON is in the middle.</summary>
        string MoveMap(string rest)
        {
            string target = FirstWord(ref rest);
            string[] position = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (!(Find(target, "map")?.Target is Map map) || position.Length != 2
                || !TryNumber(position[0], out double latitude) || !TryNumber(position[1], out double longitude))
            {
                return "usage: map N LAT LON";
            }
            var region = map.VisibleRegion ?? MapSpan.FromCenterAndRadius(new Position(latitude, longitude), Distance.FromMiles(1));
            // No drag gesture is sent: the map is moved as app code would move it, keeping the
            // current span, or a one-mile radius before the map has a visible region.
            map.MoveToRegion(new MapSpan(new Position(latitude, longitude), region.LatitudeDegrees, region.LongitudeDegrees));
            return null;
        }

        /// <summary>`draw N X,Y X,Y ...`: one finger pressed at the first point, moved through the others and lifted at the last.</summary>
        string Draw(string rest)
        {
            string target = FirstWord(ref rest);
            var view = Find(target, "touch")?.Target as View;
            var points = new List<Point>();
            foreach (string word in rest.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] xy = word.Split(',');
                if (xy.Length != 2 || !TryNumber(xy[0], out double x) || !TryNumber(xy[1], out double y))
                {
                    return "usage: draw N X,Y X,Y ...";
                }
                points.Add(new Point(x, y));
            }
            if (view == null || points.Count == 0)
            {
                return "usage: draw N X,Y X,Y ...";
            }
            long finger = ++touches;
            foreach (var effect in view.Effects.OfType<TouchTracking.TouchEffect>().ToList())
            {
                for (int i = 0; i < points.Count; i++)
                {
                    var type = i == 0 ? TouchTracking.TouchActionType.Pressed : TouchTracking.TouchActionType.Moved;
                    // Only one Moved is sent per given point, whereas a real finger reports many
                    // moves between them; every TouchEffect on the view gets the whole stroke
                    // under the same finger id.
                    effect.OnTouchAction(view, new TouchTracking.TouchActionEventArgs(finger, type, points[i]));
                }
                effect.OnTouchAction(view, new TouchTracking.TouchActionEventArgs(finger, TouchTracking.TouchActionType.Released, points.Last()));
            }
            return null;
        }

        /// <summary>
        /// The item with that number, else among the items of those kinds (any kind when none is
        /// given) the first whose text is exactly that, or whose name (placeholder, x:Name) is,
        /// else whose text holds it in any case. For a tap, plain labels come last.
        /// </summary>
        ScreenItem Find(string target, params string[] kinds)
        {
            var items = screen.Items;
            if (int.TryParse(target, out int number))
            {
                return number >= 1 && number <= items.Count ? items[number - 1] : null;
            }
            var candidates = kinds.Length == 0
                ? items.OrderBy(i => i.Kind == "label" ? 1 : 0).ToList()
                : items.Where(i => kinds.Contains(i.Kind)).ToList();
            return candidates.FirstOrDefault(i => i.Text == target)
                ?? candidates.FirstOrDefault(i => i.Name == target || i.Id == target)
                ?? candidates.FirstOrDefault(i => Same(i.Name, target) || Same(i.Id, target))
                ?? candidates.FirstOrDefault(i => i.Text != null && i.Text.IndexOf(target, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        static bool Same(string name, string target) => name != null && name.Equals(target, StringComparison.OrdinalIgnoreCase);

        /// <summary>Takes the first word off the line.</summary>
        static string FirstWord(ref string rest)
        {
            int space = rest.IndexOf(' ');
            string word = space < 0 ? rest : rest.Substring(0, space);
            rest = space < 0 ? "" : rest.Substring(space + 1).Trim();
            return word;
        }

        static bool TryNumber(string text, out double value) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}

// Stand-in for the Android phone's display: what the Forms renderers would draw, written as text.
// The top page (an open alert first, then the top modal or popup, else the main page down through
// its flyout and navigation) and each visible element on it with a number the commands use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Maps;

namespace Stubs
{
    /// <summary>One numbered thing on the screen.</summary>
    class ScreenItem
    {
        public int Number;
        public string Kind;
        /// <summary>What the screen calls it: for inputs the placeholder or title, else the x:Name.</summary>
        public string Name;
        /// <summary>The x:Name.</summary>
        public string Id;
        public string Text;
        public object Target;
    }

    class Screen
    {
        const int MaxRows = 50;

        public readonly List<ScreenItem> Items = new List<ScreenItem>();
        public FlyoutPage Flyout;
        public string Text => text.ToString();

        StringBuilder text = new StringBuilder();

        /// <summary>Reads the screen; runs on the UI thread.</summary>
        public static Screen Capture()
        {
            var screen = new Screen();
            screen.Read();
            return screen;
        }

        void Read()
        {
            // The phone's home screen while the app is in the background or closed; an activity
            // that does not show Forms by its name.
            var activity = AndroidSystem.CurrentActivity;
            Page root = Application.Current?.MainPage;
            if (activity == null || !AndroidSystem.IsInForeground || !(activity is Xamarin.Forms.Platform.Android.FormsAppCompatActivity) || root == null)
            {
                text.AppendLine(activity == null || !AndroidSystem.IsInForeground ? "== (home screen) ==" : $"== [{activity.GetType().Name}] ==");
                text.AppendLine("== end ==");
                return;
            }
            var modals = root.Navigation.ModalStack;
            Page shown = modals.Count > 0 ? modals[modals.Count - 1] : root;
            Render(root);
            foreach (Page modal in modals)
            {
                Render(modal);
            }
            LayOut(shown);
            var chain = Chain(shown);
            Page leaf = chain.Last();
            Flyout = chain.OfType<FlyoutPage>().FirstOrDefault();

            var flags = new List<string> { leaf.GetType().Name };
            if (modals.Count > 0)
            {
                flags.Add(shown is Rg.Plugins.Popup.Pages.PopupPage ? "popup" : "modal");
            }
            if (chain.OfType<FlyoutPage>().Any(f => f.IsPresented))
            {
                flags.Add("menu open");
            }
            if (chain.Any(p => p.IsBusy))
            {
                flags.Add("busy");
            }
            string title = string.IsNullOrEmpty(leaf.Title) ? "" : Readable(leaf.Title) + " ";
            text.AppendLine($"== {title}[{string.Join(", ", flags)}] ==");

            Dialog dialog = Dialogs.Top;
            if (dialog != null)
            {
                text.AppendLine(dialog.Message == null ? $"[{dialog.Kind}] {dialog.Title}" : $"[{dialog.Kind}] {dialog.Title} / {dialog.Message}");
                foreach (string choice in dialog.Choices)
                {
                    text.AppendLine($"[answer] {choice}");
                }
            }

            foreach (var item in chain.SelectMany(p => p.ToolbarItems))
            {
                Add("", "toolbar", null, Readable(item.Text), item);
            }
            if (leaf is ContentPage content)
            {
                Walk(content.Content, "", null);
            }
            text.AppendLine("== end ==");
        }

        /// <summary>
        /// Marks the page and its views as having a native view, as Android's renderers do when
        /// they draw an element; Forms waits for that before it lays a view out or lets a page
        /// show its alerts.
        /// </summary>
        static void Render(Page page)
        {
            if (page == null)
            {
                return;
            }
            page.IsPlatformEnabled = true;
            switch (page)
            {
                case FlyoutPage flyout:
                    Render(flyout.Flyout);
                    Render(flyout.Detail);
                    break;
                case NavigationPage navigation:
                    Render(navigation.CurrentPage);
                    break;
                case ContentPage content when content.Content != null:
                    content.Content.IsPlatformEnabled = true;
                    foreach (View view in Descendants(content.Content))
                    {
                        view.IsPlatformEnabled = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// Gives the page the phone's screen, as the Android platform does with the page it shows,
        /// so that views have their sizes (a canvas maps touches by its size).
        /// </summary>
        static void LayOut(Page page)
        {
            try
            {
                var screen = new Rectangle(Point.Zero, Device.Info.ScaledScreenSize);
                if (page.Bounds != screen)
                {
                    page.Layout(screen);
                }
                else if (Chain(page).Last().Width <= 0)
                {
                    page.ForceLayout();
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"[device] layout of {page.GetType().Name}: {e}");
            }
        }

        /// <summary>The page and the pages it shows, down to the one whose content is on the screen.</summary>
        static List<Page> Chain(Page page)
        {
            var chain = new List<Page>();
            while (page != null)
            {
                chain.Add(page);
                page = page is FlyoutPage flyout ? (flyout.IsPresented ? flyout.Flyout : flyout.Detail)
                    : (page as NavigationPage)?.CurrentPage;
            }
            return chain;
        }

        ScreenItem Add(string indent, string kind, string name, string value, object target)
        {
            var item = new ScreenItem { Number = Items.Count + 1, Kind = kind, Name = name, Text = value, Target = target };
            item.Id = target is Element element ? NameOf(element) : null;
            Items.Add(item);
            string label = string.IsNullOrEmpty(name) ? kind : kind + " " + name;
            text.AppendLine($"{indent}[{item.Number}] {label}: {value}");
            return item;
        }

        /// <summary>
        /// Writes a view and what it holds. In a list row (rowTexts set) the plain labels go into
        /// the row's line and only what can be used gets a number.
        /// </summary>
        void Walk(View view, string indent, List<string> rowTexts)
        {
            if (view == null || !view.IsVisible)
            {
                return;
            }
            bool tappable = HasTap(view);
            if (view.Effects.OfType<TouchTracking.TouchEffect>().Any())
            {
                // A view that follows the finger (a signature or sketch pad): `draw` strokes on it.
                string name = NameOf(view) ?? Descendants(view).Select(NameOf).FirstOrDefault(n => n != null);
                Add(indent, "touch", name, $"{view.Width:0} x {view.Height:0}", view);
            }
            switch (view)
            {
                case Label label:
                    string value = label.Text;
                    if (string.IsNullOrWhiteSpace(value) || (!tappable && IsIcon(value)))
                    {
                        return;
                    }
                    if (tappable)
                    {
                        Add(indent, "tap", IsIcon(value) ? NameOf(label) : null, Readable(value), label);
                    }
                    else if (rowTexts != null)
                    {
                        rowTexts.Add(Readable(value));
                    }
                    else
                    {
                        Add(indent, "label", null, Readable(value), label);
                    }
                    return;
                case Button button:
                    Add(indent, "button", null, Readable(button.Text) + Disabled(button), button);
                    return;
                case Entry entry:
                    Add(indent, "entry", InputName(entry.Placeholder, entry), InputValue(entry.Text, entry.Placeholder, entry.IsPassword) + Disabled(entry), entry);
                    return;
                case Editor editor:
                    Add(indent, "editor", InputName(editor.Placeholder, editor), InputValue(editor.Text, editor.Placeholder, false) + Disabled(editor), editor);
                    return;
                case SearchBar search:
                    Add(indent, "search", InputName(search.Placeholder, search), InputValue(search.Text, search.Placeholder, false), search);
                    return;
                case Switch toggle:
                    Add(indent, "switch", NameOf(toggle), toggle.IsToggled ? "on" : "off", toggle);
                    return;
                case Picker picker:
                    string chosen = picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? Readable(picker.Items[picker.SelectedIndex]) : "(none)";
                    Add(indent, "picker", InputName(picker.Title, picker), $"{chosen}  {{{string.Join(" | ", picker.Items.Select(Readable))}}}", picker);
                    return;
                case DatePicker date:
                    Add(indent, "date", NameOf(date), date.Date.ToString("yyyy-MM-dd"), date);
                    return;
                case TimePicker time:
                    Add(indent, "time", NameOf(time), time.Time.ToString(@"hh\:mm"), time);
                    return;
                case ActivityIndicator spinner:
                    if (spinner.IsRunning)
                    {
                        text.AppendLine(indent + "(loading)");
                    }
                    return;
                case ListView list:
                    WriteList(list, indent);
                    return;
                case Map map:
                    WriteMap(map, indent);
                    return;
            }
            if (tappable)
            {
                // A tappable container (a row, an icon button) is one thing to tap, named by what it shows.
                var texts = new List<string>();
                CollectTexts(view, texts);
                string shown = texts.Count > 0 ? string.Join(" ", texts) : ImageName((view as Image)?.Source);
                Add(indent, "tap", texts.All(IsIcon) ? NameOf(view) : null, Readable(shown), view);
                if (!HasInputs(view))
                {
                    return;
                }
            }
            foreach (View child in Children(view))
            {
                Walk(child, indent, rowTexts);
            }
        }

        /// <summary>All views under the view, shown or not.</summary>
        static IEnumerable<View> Descendants(View view)
        {
            foreach (View child in Children(view).Where(c => c != null))
            {
                yield return child;
                foreach (View descendant in Descendants(child))
                {
                    yield return descendant;
                }
            }
        }

        static IEnumerable<View> Children(View view)
        {
            switch (view)
            {
                case ScrollView scroll:
                    return new[] { scroll.Content };
                case ContentView content:
                    return new[] { content.Content };
                case Grid grid:
                    // Reading order: row by row, left to right.
                    return grid.Children.OrderBy(Grid.GetRow).ThenBy(Grid.GetColumn);
                case Layout<View> layout:
                    return layout.Children;
            }
            return Enumerable.Empty<View>();
        }

        void WriteList(ListView list, string indent)
        {
            var rows = ListRows(list).ToList();
            int count = rows.Count;
            string state = list.IsRefreshing ? ", refreshing" : list.IsPullToRefreshEnabled ? ", pull to refresh" : "";
            Add(indent, "list", NameOf(list), $"{count} rows{state}", list);
            int number = 0;
            foreach (var row in rows)
            {
                if (++number > MaxRows)
                {
                    text.AppendLine($"{indent}    ... {count - MaxRows} more rows");
                    break;
                }
                var texts = new List<string>();
                string inner = "";
                if (row is ViewCell viewCell)
                {
                    // The row's own items are written after its line.
                    var outer = text;
                    text = new StringBuilder();
                    Walk(viewCell.View, indent + "    ", texts);
                    inner = text.ToString();
                    text = outer;
                }
                text.AppendLine($"{indent}    row {number}: {string.Join(" | ", texts.Where(t => t.Length > 0))}");
                text.Append(inner);
            }
        }

        void WriteMap(Map map, string indent)
        {
            var centre = map.VisibleRegion?.Center;
            string where = centre == null ? "no region" : $"centre {centre.Value.Latitude:0.######}, {centre.Value.Longitude:0.######}";
            Add(indent, "map", NameOf(map), $"{where}, {map.Pins.Count} pins", map);
            foreach (var pin in map.Pins)
            {
                Add(indent + "    ", "pin", null, $"{pin.Position.Latitude:0.######}, {pin.Position.Longitude:0.######}", pin);
            }
        }

        /// <summary>A list's rows (their cells) in order.</summary>
        public static IEnumerable<Cell> ListRows(ListView list)
        {
            var items = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            for (int i = 0; i < items.Count; i++)
            {
                yield return items[i];
            }
        }

        static bool HasTap(View view) => view.GestureRecognizers.OfType<TapGestureRecognizer>().Any();

        static bool HasInputs(View view)
        {
            return Children(view).Any(c => c != null && c.IsVisible
                && (c is Button || c is InputView || c is Switch || c is Picker || c is ListView || HasInputs(c)));
        }

        static void CollectTexts(View view, List<string> texts)
        {
            if (view == null || !view.IsVisible)
            {
                return;
            }
            if (view is Label label && !string.IsNullOrWhiteSpace(label.Text))
            {
                texts.Add(label.Text);
            }
            else if (view is Button button && !string.IsNullOrWhiteSpace(button.Text))
            {
                texts.Add(button.Text);
            }
            foreach (View child in Children(view))
            {
                CollectTexts(child, texts);
            }
        }

        static string Disabled(VisualElement element) => element.IsEnabled ? "" : " (disabled)";

        static string InputName(string placeholder, View view) => string.IsNullOrEmpty(placeholder) ? NameOf(view) : placeholder;

        static readonly MethodInfo nameOf = typeof(NameScope).GetMethod("NameOf", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// The x:Name the element has in the XAML that declared it: the name scope of the nearest
        /// page, template or control above it that knows it (a control's own XAML can name the
        /// control itself, e.g. "root", which is not the name the page gave it).
        /// </summary>
        static string NameOf(Element element)
        {
            for (Element owner = element.Parent; owner != null && nameOf != null; owner = owner.Parent)
            {
                if (NameScope.GetNameScope(owner) is NameScope scope && nameOf.Invoke(scope, new object[] { element }) is string name)
                {
                    return name;
                }
            }
            return null;
        }

        static string InputValue(string value, string placeholder, bool password)
        {
            if (!string.IsNullOrEmpty(value))
            {
                return password ? new string('*', value.Length) : Readable(value);
            }
            return string.IsNullOrEmpty(placeholder) ? "(empty)" : $"(placeholder {Readable(placeholder)})";
        }

        static string ImageName(ImageSource source)
        {
            switch (source)
            {
                case FileImageSource file:
                    return $"(image {file.File})";
                case UriImageSource uri:
                    return $"(image {uri.Uri})";
            }
            return "(image)";
        }

        /// <summary>The option that is the text, else the first that is it in any case; null when none is.</summary>
        public static string Option(IEnumerable<string> options, string text)
        {
            return options.FirstOrDefault(o => o == text) ?? options.FirstOrDefault(o => string.Equals(o, text, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>True when the text is only icon-font glyphs.</summary>
        static bool IsIcon(string value) => !string.IsNullOrWhiteSpace(value) && value.Trim().All(c => c >= '\uE000' && c <= '\uF8FF');

        /// <summary>The names of the Font Awesome glyphs the app shows as icons.</summary>
        static readonly Dictionary<char, string> icons = new Dictionary<char, string>
        {
            ['\uF00C'] = "check", ['\uF017'] = "clock", ['\uF01E'] = "redo", ['\uF021'] = "sync",
            ['\uF030'] = "camera", ['\uF03A'] = "list", ['\uF044'] = "edit", ['\uF04C'] = "pause",
            ['\uF085'] = "cogs", ['\uF0A6'] = "hand-point-up", ['\uF0C8'] = "square", ['\uF0E0'] = "envelope",
            ['\uF0E2'] = "undo", ['\uF111'] = "circle", ['\uF15B'] = "file", ['\uF15C'] = "file-alt",
            ['\uF15D'] = "sort-alpha-down", ['\uF1AD'] = "building", ['\uF2BB'] = "address-card",
            ['\uF2F1'] = "sync-alt", ['\uF2F5'] = "sign-out-alt", ['\uF3C5'] = "map-marker-alt",
            ['\uF410'] = "window-close", ['\uF53F'] = "palette", ['\uF55A'] = "backspace", ['\uF879'] = "phone-alt",
        };

        /// <summary>One line of plain text: icon glyphs named, line breaks shown as " / ".</summary>
        public static string Readable(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }
            var result = new StringBuilder();
            foreach (char c in value.Trim())
            {
                if (c >= '\uE000' && c <= '\uF8FF')
                {
                    result.Append(icons.TryGetValue(c, out string name) ? $"(icon {name})" : $"(icon {(int)c:X4})");
                }
                else if (c == '\n')
                {
                    result.Append(" / ");
                }
                else if (c != '\r')
                {
                    result.Append(c);
                }
            }
            return result.ToString();
        }
    }
}

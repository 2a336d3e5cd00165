// Stand-in for the Android phone's dialogs: the alerts and action sheets that Xamarin.Forms' Android
// platform shows when a page calls DisplayAlert or DisplayActionSheet. Forms sends them as its own
// MessagingCenter messages; the screen shows the newest on top and `answer` (or `back`) closes it.
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Stubs
{
    class Dialog
    {
        public string Kind;
        public string Title;
        public string Message;
        public List<string> Choices = new List<string>();
        /// <summary>Closes the dialog with the chosen button.</summary>
        public Action<string> Answer;
        /// <summary>Closes the dialog without a choice (the back key).</summary>
        public Action Cancel;
    }

    static class Dialogs
    {
        static readonly object gate = new object();
        static readonly List<Dialog> open = new List<Dialog>();

        public static Dialog Top
        {
            get
            {
                lock (gate)
                {
                    return open.LastOrDefault();
                }
            }
        }

        /// <summary>Listens for the dialogs pages ask for, as the Android platform's popup manager does.</summary>
        public static void Listen()
        {
            MessagingCenter.Subscribe<Page, AlertArguments>(gate, Page.AlertSignalName, (page, args) =>
            {
                var dialog = new Dialog { Kind = "alert", Title = args.Title, Message = args.Message };
                if (args.Accept != null)
                {
                    dialog.Choices.Add(args.Accept);
                }
                if (args.Cancel != null)
                {
                    dialog.Choices.Add(args.Cancel);
                }
                dialog.Answer = choice => args.SetResult(choice == args.Accept && args.Accept != null);
                dialog.Cancel = () => args.SetResult(false);
                Show(dialog);
            });
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(gate, Page.ActionSheetSignalName, (page, args) =>
            {
                var dialog = new Dialog { Kind = "sheet", Title = args.Title };
                dialog.Choices.AddRange(args.Buttons ?? Enumerable.Empty<string>());
                if (args.Destruction != null)
                {
                    dialog.Choices.Add(args.Destruction);
                }
                if (args.Cancel != null)
                {
                    dialog.Choices.Add(args.Cancel);
                }
                dialog.Answer = choice => args.SetResult(choice);
                dialog.Cancel = () => args.SetResult(null);
                Show(dialog);
            });
        }

        static void Show(Dialog dialog)
        {
            dialog.Title = Screen.Readable(dialog.Title);
            dialog.Message = dialog.Message == null ? null : Screen.Readable(dialog.Message);
            lock (gate)
            {
                open.Add(dialog);
            }
        }

        /// <summary>Presses a button of the top dialog; false when it has no such button.</summary>
        public static bool Answer(string button)
        {
            Dialog dialog = Top;
            string choice = dialog == null ? null : Screen.Option(dialog.Choices, button);
            if (choice == null)
            {
                return false;
            }
            Close(dialog);
            dialog.Answer(choice);
            return true;
        }

        public static void CancelTop()
        {
            Dialog dialog = Top;
            Close(dialog);
            dialog.Cancel();
        }

        static void Close(Dialog dialog)
        {
            lock (gate)
            {
                open.Remove(dialog);
            }
        }
    }
}

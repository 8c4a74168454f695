// Stand-in for the Android AlertDialogs that Xamarin.Forms.Platform.Android shows for
// Page.DisplayAlert, DisplayActionSheet and DisplayPromptAsync: the open dialogs are kept here, newest
// last, and answered by the host (the device's `answer TEXT`).
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    public enum DialogKind
    {
        Alert,
        ActionSheet,
        Prompt
    }

    public sealed class Dialog
    {
        private readonly AlertArguments alert;
        private readonly ActionSheetArguments sheet;
        private readonly PromptArguments prompt;

        internal Dialog(AlertArguments alert)
        {
            this.alert = alert;
            Kind = DialogKind.Alert;
            Title = alert.Title;
            Message = alert.Message;
            Buttons = new[] { alert.Accept, alert.Cancel }.Where(b => b != null).ToList();
        }

        internal Dialog(ActionSheetArguments sheet)
        {
            this.sheet = sheet;
            Kind = DialogKind.ActionSheet;
            Title = sheet.Title;
            var buttons = new List<string>();
            if (sheet.Destruction != null)
            {
                buttons.Add(sheet.Destruction);
            }
            buttons.AddRange(sheet.Buttons ?? Enumerable.Empty<string>());
            if (sheet.Cancel != null)
            {
                buttons.Add(sheet.Cancel);
            }
            Buttons = buttons;
        }

        internal Dialog(PromptArguments prompt)
        {
            this.prompt = prompt;
            Kind = DialogKind.Prompt;
            Title = prompt.Title;
            Message = prompt.Message;
            Placeholder = prompt.Placeholder;
            InitialValue = prompt.InitialValue;
            Buttons = new[] { prompt.Accept, prompt.Cancel }.Where(b => b != null).ToList();
        }

        public DialogKind Kind { get; }
        public string Title { get; }
        public string Message { get; }
        public string Placeholder { get; }
        public string InitialValue { get; }

        /// <summary>Button texts as shown (alert: accept, cancel; sheet: destruction, buttons, cancel).</summary>
        public IReadOnlyList<string> Buttons { get; }

        /// <summary>
        /// Alert and action sheet: TEXT is a button's text. Prompt: the cancel button's text cancels,
        /// the accept button's text accepts the initial value, any other TEXT is typed and accepted.
        /// Returns false when TEXT is not an answer this dialog offers.
        /// </summary>
        internal bool TryAnswer(string text)
        {
            switch (Kind)
            {
                case DialogKind.Alert:
                    if (text == alert.Accept)
                    {
                        alert.SetResult(true);
                        return true;
                    }
                    if (text == alert.Cancel)
                    {
                        alert.SetResult(false);
                        return true;
                    }
                    return false;
                case DialogKind.ActionSheet:
                    if (!Buttons.Contains(text))
                    {
                        return false;
                    }
                    sheet.SetResult(text);
                    return true;
                default:
                    if (text == prompt.Cancel)
                    {
                        prompt.SetResult(null);
                    }
                    else if (text == prompt.Accept)
                    {
                        prompt.SetResult(prompt.InitialValue ?? string.Empty);
                    }
                    else
                    {
                        prompt.SetResult(prompt.MaxLength > 0 && text.Length > prompt.MaxLength ? text.Substring(0, prompt.MaxLength) : text);
                    }
                    return true;
            }
        }

        /// <summary>The back key: an alert answers false (cancel), a sheet its cancel text, a prompt null.</summary>
        internal void Dismiss()
        {
            switch (Kind)
            {
                case DialogKind.Alert:
                    alert.SetResult(false);
                    break;
                case DialogKind.ActionSheet:
                    sheet.SetResult(sheet.Cancel);
                    break;
                default:
                    prompt.SetResult(null);
                    break;
            }
        }
    }

    public static class Dialogs
    {
        private static readonly List<Dialog> open = new List<Dialog>();

        /// <summary>Dialogs on screen, the topmost last.</summary>
        public static IReadOnlyList<Dialog> Current
        {
            get
            {
                lock (open)
                {
                    return open.ToArray();
                }
            }
        }

        internal static void Show(Dialog dialog)
        {
            lock (open)
            {
                open.Add(dialog);
            }
        }

        /// <summary>Answers the topmost dialog; false when there is none or TEXT is not one of its answers.</summary>
        public static bool Answer(string text)
        {
            Dialog top;
            lock (open)
            {
                top = open.LastOrDefault();
            }
            if (top == null || !top.TryAnswer(text))
            {
                return false;
            }
            lock (open)
            {
                open.Remove(top);
            }
            return true;
        }

        /// <summary>Dismisses the topmost dialog as the back key does; false when none is open.</summary>
        public static bool Dismiss()
        {
            Dialog top;
            lock (open)
            {
                top = open.LastOrDefault();
                if (top != null)
                {
                    open.Remove(top);
                }
            }
            if (top == null)
            {
                return false;
            }
            top.Dismiss();
            return true;
        }
    }
}

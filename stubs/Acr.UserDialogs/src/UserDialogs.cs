// Stand-in for Acr.UserDialogs (package Acr.UserDialogs): UserDialogs.Init/Instance and IUserDialogs. A dialog
// stays open in UserDialogs.Open until the device answers it; the awaiting call then completes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Acr.UserDialogs
{
    public interface IUserDialogs
    {
        void ShowLoading(string title = null);

        void HideLoading();

        Task AlertAsync(string message, string title = null, string okText = null, CancellationToken? cancelToken = null);

        Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null, CancellationToken? cancelToken = null);

        Task<string> ActionSheetAsync(string title, string cancel, string destructive, CancellationToken? cancelToken = null, params string[] buttons);
    }

    public static class UserDialogs
    {
        internal static readonly object Sync = new object();
        internal static readonly List<OpenDialog> OpenList = new List<OpenDialog>();
        static string loading;

        static IUserDialogs instance = new UserDialogsImpl();

        /// <summary>The activity given to Init.</summary>
        public static object Context { get; private set; }

        public static IUserDialogs Instance
        {
            get { return instance; }
            set { instance = value; }
        }

        public static void Init(object activity)
        {
            Context = activity;
        }

        /// <summary>The dialogs shown and not yet answered, the top one last.</summary>
        public static IReadOnlyList<OpenDialog> Open
        {
            get
            {
                lock (Sync)
                    return OpenList.ToList();
            }
        }

        /// <summary>The dialog on top (the one an answer goes to), or null.</summary>
        public static OpenDialog Current
        {
            get
            {
                lock (Sync)
                    return OpenList.Count == 0 ? null : OpenList[OpenList.Count - 1];
            }
        }

        /// <summary>The text of the busy overlay while it is shown, else null.</summary>
        public static string Loading
        {
            get { return loading; }
            internal set
            {
                loading = value;
                RaiseChanged();
            }
        }

        /// <summary>Raised when a dialog opens or closes, or the busy overlay shows or hides.</summary>
        public static event EventHandler Changed;

        internal static void RaiseChanged()
        {
            Changed?.Invoke(null, EventArgs.Empty);
        }
    }

    public enum DialogKind
    {
        Alert,
        Confirm,
        ActionSheet
    }

    /// <summary>A dialog on screen: what it shows and the buttons it can be answered with.</summary>
    public class OpenDialog
    {
        readonly Action<string> complete;
        int answered;

        internal OpenDialog(DialogKind kind, string title, string message, IList<string> buttons, Action<string> complete)
        {
            Kind = kind;
            Title = title;
            Message = message;
            Buttons = buttons.ToList();
            this.complete = complete;
        }

        public DialogKind Kind { get; }

        public string Title { get; }

        public string Message { get; }

        /// <summary>The button texts in the order shown.</summary>
        public IReadOnlyList<string> Buttons { get; }

        /// <summary>
        /// Presses the button with this text (case ignored). Returns false when the dialog has no
        /// such button or is closed already.
        /// </summary>
        public bool Answer(string buttonText)
        {
            var button = Buttons.FirstOrDefault(b => string.Equals(b, (buttonText ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            if (button == null)
                return false;
            if (!Close())
                return false;
            complete(button);
            return true;
        }

        internal bool Close()
        {
            if (Interlocked.Exchange(ref answered, 1) != 0)
                return false;
            lock (UserDialogs.Sync)
                UserDialogs.OpenList.Remove(this);
            UserDialogs.RaiseChanged();
            return true;
        }
    }

    internal class UserDialogsImpl : IUserDialogs
    {
        const string DefaultOkText = "Ok";
        const string DefaultCancelText = "Cancel";

        public void ShowLoading(string title = null)
        {
            UserDialogs.Loading = title ?? "";
        }

        public void HideLoading()
        {
            UserDialogs.Loading = null;
        }

        public Task AlertAsync(string message, string title = null, string okText = null, CancellationToken? cancelToken = null)
        {
            return Show<bool>(DialogKind.Alert, title, message, new[] { okText ?? DefaultOkText }, b => true, cancelToken);
        }

        public Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null, CancellationToken? cancelToken = null)
        {
            var ok = okText ?? DefaultOkText;
            return Show(DialogKind.Confirm, title, message, new[] { ok, cancelText ?? DefaultCancelText }, b => b == ok, cancelToken);
        }

        public Task<string> ActionSheetAsync(string title, string cancel, string destructive, CancellationToken? cancelToken = null, params string[] buttons)
        {
            var list = new List<string>();
            if (destructive != null)
                list.Add(destructive);
            if (buttons != null)
                list.AddRange(buttons);
            if (cancel != null)
                list.Add(cancel);
            return Show(DialogKind.ActionSheet, title, null, list, b => b, cancelToken);
        }

        static Task<T> Show<T>(DialogKind kind, string title, string message, IList<string> buttons, Func<string, T> result, CancellationToken? cancelToken)
        {
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            var dialog = new OpenDialog(kind, title, message, buttons, b => tcs.TrySetResult(result(b)));
            lock (UserDialogs.Sync)
                UserDialogs.OpenList.Add(dialog);
            UserDialogs.RaiseChanged();
            if (cancelToken.HasValue)
            {
                cancelToken.Value.Register(() =>
                {
                    if (dialog.Close())
                        tcs.TrySetCanceled();
                });
            }
            return tcs.Task;
        }
    }
}

// Stand-in for the Android handheld (the system around the app): it launches MainActivity by an
// explicit intent on the main looper, runs the looper until the app is idle, and plays the user and
// the hardware: taps, typing, the back key, sleep/resume, DataWedge scan broadcasts, the camera and
// the signature pad; it answers the dialogs the app opens. ScreenReader says what is on screen.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using FensaZo.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using AView = Android.Views.View;
using AViewGroup = Android.Views.ViewGroup;
using FormsApplication = Xamarin.Forms.Application;

namespace AndroidDevice
{
    public sealed class Handheld
    {
        public const string Help =
            "commands: screen | tap TARGET | longpress TARGET | type TARGET TEXT | enter TARGET | scan DATA | sign | camera FILE |\n" +
            "          answer TEXT | back | sleep | resume | network on|off | wait SECONDS | quit   (TARGET: AutomationId, else visible text; quote it when it has spaces)";

        // DataWedge's intent output: the action the app's profile sends and the extras it reads.
        public const string ScanAction = "pb.bradelin.scan";
        public const string SourceExtra = "com.motorolasolutions.emdk.datawedge.source";
        public const string LabelTypeExtra = "com.motorolasolutions.emdk.datawedge.label_type";
        public const string DataStringExtra = "com.motorolasolutions.emdk.datawedge.data_string";

        private static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(400);
        private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Only a camera page gets a platform renderer, through SyncRenderers; every other page is
        /// read from its Forms elements with no native views behind it, unlike a real handheld,
        /// where each shown page is rendered.
        /// </summary>
        private readonly Dictionary<Page, IVisualElementRenderer> renderers = new Dictionary<Page, IVisualElementRenderer>();
        private readonly List<string> crashes = new List<string>();
        private PickerDialog picker;
        private VisualElement focused;

        private static readonly bool Debug = Environment.GetEnvironmentVariable("DEVICE_DEBUG") == "1";

        private Handheld()
        {
        }

        /// <summary>The activity on top, or null when the app is closed.</summary>
        public MainActivity Activity
        {
            get { return Android.App.Activity.Activities.OfType<MainActivity>().LastOrDefault(a => !a.IsFinishing); }
        }

        /// <summary>Makes the calling thread the device's main thread and launches the app.</summary>
        public static Handheld Launch()
        {
            if (Looper.MainLooper.Thread == null)
            {
                Looper.PrepareMainLooper();
            }
            HttpTracker.Start();
            PrepareAppFolders();
            AddPrinters();
            var device = new Handheld();
            device.StartApp();
            return device;
        }

        /// <summary>
        /// The Bluetooth label printers paired with the handheld, which discovery reports: one
        /// ready, and one that is not ready to print (its cover is open), so it refuses a label.
        /// </summary>
        public static void AddPrinters()
        {
            LinkOS.Plugin.StandInPrinters.Add("AC:3F:A4:52:10:01", "ZQ520 Mail Room");
            LinkOS.Plugin.StandInPrinters.Add("AC:3F:A4:52:10:02", "ZQ320 Loading Dock", isReady: false);
        }

        /// <summary>
        /// As Android gives each app its own files folder as its personal folder, the app's
        /// personal folder (SpecialFolder.Personal) is $HOME/.local/share/PACKAGE/files: the
        /// device's user-dirs file for the app names it as the documents folder.
        /// </summary>
        public static string PrepareAppFolders()
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string package = Context.AppPackageName;
            string files = Path.Combine(home, ".local", "share", package, "files");
            string config = Path.Combine(home, ".local", "share", "android-standin", "apps", package);
            Directory.CreateDirectory(files);
            Directory.CreateDirectory(config);
            File.WriteAllText(Path.Combine(config, "user-dirs.dirs"), "XDG_DOCUMENTS_DIR=\"" + files + "\"\n");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            return files;
        }

        private void StartApp()
        {
            var context = Android.App.Application.Context;
            context.StartActivity(new Intent(context, typeof(MainActivity)));
            WaitIdle();
        }

        /// <summary>
        /// Runs the main looper until nothing has run for a moment, no HTTP request is in flight and
        /// no busy overlay is up (or a minute has gone by). An exception that reaches the looper is
        /// the app crashing: it is reported and the device goes on.
        /// </summary>
        public bool WaitIdle()
        {
            var clock = Stopwatch.StartNew();
            while (true)
            {
                bool idle;
                try
                {
                    idle = Looper.MainLooper.RunUntilIdle(Quiet, IdleTimeout - clock.Elapsed > Quiet ? IdleTimeout - clock.Elapsed : Quiet);
                }
                catch (Exception ex)
                {
                    ReportCrash(ex);
                    continue;
                }

                SyncRenderers();
                if (Looper.MainLooper.NextDueIn() == 0)
                {
                    continue;
                }
                bool busy = HttpTracker.InFlight > 0 || Acr.UserDialogs.UserDialogs.Loading != null;
                if (Debug)
                {
                    Console.Error.WriteLine("[device] idle=" + idle + " http=" + HttpTracker.InFlight + " loading=" + (Acr.UserDialogs.UserDialogs.Loading != null) + " next=" + Looper.MainLooper.NextDueIn() + " t=" + clock.ElapsedMilliseconds);
                }
                if ((idle && !busy) || clock.Elapsed >= IdleTimeout)
                {
                    return idle && !busy;
                }
                try
                {
                    Looper.MainLooper.RunFor(TimeSpan.FromMilliseconds(100));
                }
                catch (Exception ex)
                {
                    ReportCrash(ex);
                }
            }
        }

        private void ReportCrash(Exception ex)
        {
            if (ex is TargetInvocationException && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }
            var lines = ex.ToString().Split('\n').Take(6).Select(l => "  " + l.TrimEnd());
            crashes.Add("FATAL EXCEPTION: main\n" + string.Join("\n", lines));
        }

        /// <summary>
        /// Pages with a registered renderer of their own that the device needs (the camera page's
        /// native views) get it while shown, and lose it (surface destroyed, disposed) once gone.
        /// </summary>
        private void SyncRenderers()
        {
            var activity = Activity;
            var top = activity == null ? null : ScreenReader.TopPage();
            foreach (var page in renderers.Keys.ToList())
            {
                if (page != top && !ScreenReader.IsInStacks(page))
                {
                    var renderer = renderers[page];
                    renderers.Remove(page);
                    var group = renderer.View as AViewGroup;
                    while (group != null && group.ChildCount > 0)
                    {
                        group.RemoveView(group.GetChildAt(0));
                    }
                    renderer.Dispose();
                }
            }
            if (top is FensaZo.Shared.UI.CameraPage && !renderers.ContainsKey(top))
            {
                var renderer = Platform.CreateRendererWithContext(top, activity);
                renderers[top] = renderer;
                var display = activity.WindowManager.DefaultDisplay;
                renderer.View.Measure(AView.MeasureSpec.MakeMeasureSpec(display.Width, Android.Views.MeasureSpecMode.Exactly),
                    AView.MeasureSpec.MakeMeasureSpec(display.Height, Android.Views.MeasureSpecMode.Exactly));
                renderer.View.Layout(0, 0, display.Width, display.Height);
            }
        }

        /// <summary>The screen as text.</summary>
        private readonly Dictionary<string, int> printed = new Dictionary<string, int>();

        public string Screen()
        {
            var sb = new StringBuilder();
            foreach (var crash in crashes)
            {
                sb.AppendLine(crash);
            }
            crashes.Clear();
            if (Activity == null)
            {
                sb.AppendLine("== home screen (the app is not running; `resume` starts it) ==");
                return sb.ToString().TrimEnd();
            }
            var reader = new ScreenReader(renderers);
            sb.Append(reader.Read());
            if (picker != null)
            {
                sb.AppendLine("picker: " + picker.Title + " [" + string.Join(" | ", picker.Items) + "]");
            }
            // what a paired printer printed since the last screen, as it comes out of the printer
            foreach (var address in LinkOS.Plugin.StandInPrinters.Addresses)
            {
                string text = LinkOS.Plugin.StandInPrinters.GetWrittenText(address);
                printed.TryGetValue(address, out int seen);
                if (text.Length > seen)
                {
                    sb.AppendLine("printer " + address + " printed:");
                    sb.AppendLine(text.Substring(seen).TrimEnd());
                }
                printed[address] = text.Length;
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>Runs one command line; returns what the device shows afterwards.</summary>
        public string Execute(string line, out bool quit)
        {
            quit = false;
            var args = CommandLine.Split(line);
            string command = args.Count > 0 ? args[0].ToLowerInvariant() : string.Empty;
            string message = null;
            try
            {
                switch (command)
                {
                    case "screen":
                        break;
                    case "tap":
                        message = Tap(Need(args, 1, "tap TARGET"));
                        break;
                    case "longpress":
                        message = LongPress(Need(args, 1, "longpress TARGET"));
                        break;
                    case "type":
                        message = Type(Need(args, 1, "type TARGET TEXT"), CommandLine.Rest(line, 2));
                        break;
                    case "enter":
                        message = Enter(Need(args, 1, "enter TARGET"));
                        break;
                    case "scan":
                        message = Scan(CommandLine.Rest(line, 1));
                        break;
                    case "sign":
                        message = Sign();
                        break;
                    case "camera":
                        message = Camera(CommandLine.Rest(line, 1));
                        break;
                    case "answer":
                        message = Answer(CommandLine.Rest(line, 1));
                        break;
                    case "back":
                        message = Back();
                        break;
                    case "sleep":
                        message = Sleep();
                        break;
                    case "resume":
                        message = Resume();
                        break;
                    case "network":
                        message = Network(Need(args, 1, "network on|off"));
                        break;
                    case "wait":
                        message = Wait(Need(args, 1, "wait SECONDS"));
                        break;
                    case "quit":
                    case "exit":
                        quit = true;
                        return string.Empty;
                    case "help":
                        return Help;
                    default:
                        return "! unknown command '" + command + "'\n" + Help;
                }
            }
            catch (DeviceException ex)
            {
                message = "! " + ex.Message;
            }
            WaitIdle();
            string screen = Screen();
            return message == null ? screen : message + "\n" + screen;
        }

        public void Shutdown()
        {
            var activity = Activity;
            if (activity != null)
            {
                activity.Finish();
                try
                {
                    Looper.MainLooper.RunUntilIdle(TimeSpan.FromMilliseconds(100), TimeSpan.FromSeconds(5));
                }
                catch (Exception ex)
                {
                    ReportCrash(ex);
                }
            }
        }

        private static string Need(List<string> args, int index, string usage)
        {
            if (args.Count <= index || args[index].Length == 0)
            {
                throw new DeviceException("usage: " + usage);
            }
            return args[index];
        }

        private MainActivity RunningActivity()
        {
            var activity = Activity;
            if (activity == null)
            {
                throw new DeviceException("the app is not running");
            }
            return activity;
        }

        private void CheckNoDialog()
        {
            if (Dialogs.Current.Count > 0 || Acr.UserDialogs.UserDialogs.Current != null || picker != null)
            {
                throw new DeviceException("a dialog is open: answer it (or press back)");
            }
        }

        private ScreenReader.Node Find(string target, Func<ScreenReader.Node, bool> filter = null)
        {
            RunningActivity();
            var reader = new ScreenReader(renderers);
            reader.Read();
            var nodes = reader.Nodes.Where(n => filter == null || filter(n)).ToList();
            var node = nodes.FirstOrDefault(n => n.AutomationId == target)
                ?? nodes.FirstOrDefault(n => n.Texts.Any(t => t == target))
                ?? nodes.FirstOrDefault(n => n.Texts.Any(t => string.Equals(t, target, StringComparison.OrdinalIgnoreCase)))
                ?? nodes.FirstOrDefault(n => n.Texts.Any(t => t != null && t.Trim().Equals(target.Trim(), StringComparison.OrdinalIgnoreCase)));
            if (node == null)
            {
                throw new DeviceException("nothing on screen is '" + target + "'");
            }
            return node;
        }

        private string Tap(string target)
        {
            CheckNoDialog();
            var node = Find(target, n => n.Tap != null || (n.Element is InputView && ((VisualElement)n.Element).IsEnabled));
            if (node.Tap == null)
            {
                // a tap on an entry or editor focuses it, as a finger on the phone would
                Focus((VisualElement)node.Element);
                return null;
            }
            Unfocus(node.Element as Element);
            // No native picker dialog opens here, where Android's picker renderer would show one;
            // the device keeps the picker's title and items in picker, Screen prints them, and
            // answer sets SelectedIndex or back drops the picker with no change.
            if (node.Element is Picker)
            {
                var p = (Picker)node.Element;
                picker = new PickerDialog(p);
                return null;
            }
            node.Tap();
            return null;
        }

        /// <summary>A finger held on a view whose renderer takes long presses (PbImage).</summary>
        private string LongPress(string target)
        {
            CheckNoDialog();
            Find(target, n => n.LongPress != null).LongPress();
            return null;
        }

        private string Type(string target, string text)
        {
            CheckNoDialog();
            var node = Find(target, n => n.Element is InputView || n.Element is SearchBar);
            var view = (VisualElement)node.Element;
            if (!view.IsEnabled)
            {
                throw new DeviceException("'" + target + "' is disabled");
            }
            Focus(view);
            // The whole text replaces the field's text in one assignment, so the app sees a single
            // text change where a soft keyboard would send one per key.
            if (view is InputView)
            {
                ((InputView)view).Text = text;
            }
            else
            {
                ((SearchBar)view).Text = text;
            }
            return null;
        }

        private string Enter(string target)
        {
            CheckNoDialog();
            var node = Find(target, n => n.Element is Entry || n.Element is Editor || n.Element is SearchBar);
            var view = (VisualElement)node.Element;
            if (view is Entry)
            {
                ((IEntryController)view).SendCompleted();
            }
            else if (view is Editor)
            {
                ((IEditorController)view).SendCompleted();
            }
            else if (!string.IsNullOrWhiteSpace(((SearchBar)view).Text))
            {
                // as Android's SearchView, which submits no empty or blank query
                ((ISearchBarController)view).OnSearchButtonPressed();
            }
            Unfocus(null);
            return null;
        }

        private static BindablePropertyKey IsFocusedKey
        {
            get { return (BindablePropertyKey)typeof(VisualElement).GetField("IsFocusedPropertyKey", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }
        }

        private void Focus(VisualElement view)
        {
            if (focused == view)
            {
                return;
            }
            Unfocus(null);
            // Focus is set through IsFocused's property key as a renderer would set it; no native
            // view takes focus and no soft keyboard appears, unlike on a handheld.
            focused = view;
            ((IElementController)view).SetValueFromRenderer(IsFocusedKey, true);
        }

        private void Unfocus(Element except)
        {
            if (focused != null && focused != except)
            {
                var old = focused;
                focused = null;
                ((IElementController)old).SetValueFromRenderer(IsFocusedKey, false);
            }
        }

        /// <summary>DataWedge's broadcast for a barcode read by the handheld's scanner.</summary>
        private string Scan(string data)
        {
            if (data.Length == 0)
            {
                throw new DeviceException("usage: scan DATA");
            }
            var activity = RunningActivity();
            SendScan(activity, data);
            return null;
        }

        public static void SendScan(Context context, string data, string labelType = "LABEL-TYPE-CODE128")
        {
            var intent = new Intent(ScanAction);
            intent.PutExtra(SourceExtra, "scanner");
            intent.PutExtra(LabelTypeExtra, labelType);
            intent.PutExtra(DataStringExtra, data);
            context.SendBroadcast(intent);
        }

        private string Sign()
        {
            CheckNoDialog();
            var node = Find("SignaturePadView", n => n.Element is SignaturePad.Forms.SignaturePadView);
            var pad = (SignaturePad.Forms.SignaturePadView)node.Element;
            // Two fixed strokes, with points between 20 and 230 across and 35 and 90 down, go in
            // whatever the pad's size, where a finger on a real pad would draw its own.
            pad.AddStroke(new[] { new Point(20, 80), new Point(35, 40), new Point(50, 85), new Point(65, 35), new Point(80, 90), new Point(95, 45) });
            pad.AddStroke(new[] { new Point(110, 70), new Point(150, 60), new Point(190, 75), new Point(230, 58) });
            return null;
        }

        /// <summary>
        /// The camera sees the image: a scanning ZXing view decodes it; the camera page's preview
        /// shows it and the shutter is pressed.
        /// </summary>
        private string Camera(string file)
        {
            if (file.Length == 0)
            {
                throw new DeviceException("usage: camera FILE");
            }
            string path = Path.GetFullPath(file);
            if (!File.Exists(path))
            {
                throw new DeviceException("no such file: " + file);
            }
            CheckNoDialog();
            Android.Hardware.Camera.PictureFile = path;

            var reader = new ScreenReader(renderers);
            reader.Read();
            var scanner = reader.Nodes.Select(n => n.Element).OfType<ZXing.Net.Mobile.Forms.ZXingScannerView>().FirstOrDefault(v => v.IsScanning);
            if (scanner != null)
            {
                var task = Task.Run(() => scanner.SeeImage(path));
                while (!task.IsCompleted)
                {
                    Looper.MainLooper.RunFor(TimeSpan.FromMilliseconds(50));
                }
                var result = task.Result;
                return result == null ? "camera: no barcode found" : "camera: read " + result.BarcodeFormat + " " + result.Text;
            }

            var shutter = reader.Nodes.FirstOrDefault(n => n.AutomationId == "buttonTakePhoto");
            if (shutter != null)
            {
                shutter.Tap();
                return null;
            }
            return "camera: nothing on screen uses the camera";
        }

        private string Answer(string text)
        {
            if (picker != null)
            {
                int index = picker.Items.FindIndex(i => string.Equals(i, text, StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                {
                    throw new DeviceException("the picker has no '" + text + "'");
                }
                var p = picker;
                picker = null;
                p.Picker.SelectedIndex = index;
                return null;
            }
            var forms = Dialogs.Current.LastOrDefault();
            if (forms != null)
            {
                string button = forms.Buttons.FirstOrDefault(b => string.Equals(b, text, StringComparison.OrdinalIgnoreCase)) ?? text;
                if (Dialogs.Answer(button))
                {
                    return null;
                }
            }
            var acr = Acr.UserDialogs.UserDialogs.Current;
            if (acr != null && acr.Answer(text))
            {
                return null;
            }
            if (forms == null && acr == null)
            {
                throw new DeviceException("no dialog is open");
            }
            var buttons = (forms != null ? forms.Buttons : acr.Buttons);
            throw new DeviceException("the dialog has no '" + text + "' (buttons: " + string.Join(" | ", buttons) + ")");
        }

        private string Back()
        {
            if (picker != null)
            {
                picker = null;
                return null;
            }
            if (Acr.UserDialogs.UserDialogs.Current != null)
            {
                throw new DeviceException("the dialog must be answered");
            }
            var activity = RunningActivity();
            Unfocus(null);
            activity.OnBackPressed();
            return null;
        }

        private string Sleep()
        {
            var activity = RunningActivity();
            // Only pause and stop run, so the activity stays alive; resume then runs start, resume
            // and a window-focus-gained call on the same activity.
            activity.PerformPause();
            activity.PerformStop();
            return null;
        }

        private string Resume()
        {
            var activity = Activity;
            if (activity == null)
            {
                StartApp();
                return null;
            }
            activity.PerformStart();
            activity.PerformResume();
            activity.PerformWindowFocusChanged(true);
            return null;
        }

        /// <summary>Switches the device's network on or off, as Plugin.Connectivity reports it to the app.</summary>
        private string Network(string state)
        {
            switch (state.ToLowerInvariant())
            {
                case "on":
                    Plugin.Connectivity.CrossConnectivity.ForcedState = true;
                    return null;
                case "off":
                    Plugin.Connectivity.CrossConnectivity.ForcedState = false;
                    return null;
                default:
                    throw new DeviceException("usage: network on|off");
            }
        }

        private string Wait(string seconds)
        {
            double value;
            if (!double.TryParse(seconds, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) || value < 0)
            {
                throw new DeviceException("usage: wait SECONDS");
            }
            try
            {
                Looper.MainLooper.RunFor(TimeSpan.FromSeconds(value));
            }
            catch (Exception ex)
            {
                ReportCrash(ex);
            }
            return null;
        }

        private sealed class PickerDialog
        {
            public PickerDialog(Picker picker)
            {
                Picker = picker;
                Title = picker.Title;
                Items = picker.Items.ToList();
            }

            public Picker Picker { get; }
            public string Title { get; }
            public List<string> Items { get; }
        }
    }

    public sealed class DeviceException : Exception
    {
        public DeviceException(string message) : base(message)
        {
        }
    }

    /// <summary>Splits a command line into words; "double quotes" keep spaces.</summary>
    internal static class CommandLine
    {
        public static List<string> Split(string line)
        {
            var words = new List<string>();
            int i = 0;
            while (i < line.Length)
            {
                while (i < line.Length && char.IsWhiteSpace(line[i]))
                {
                    i++;
                }
                if (i >= line.Length)
                {
                    break;
                }
                if (line[i] == '"')
                {
                    int end = line.IndexOf('"', i + 1);
                    if (end < 0)
                    {
                        end = line.Length;
                    }
                    words.Add(line.Substring(i + 1, end - i - 1));
                    i = end + 1;
                }
                else
                {
                    int end = i;
                    while (end < line.Length && !char.IsWhiteSpace(line[end]))
                    {
                        end++;
                    }
                    words.Add(line.Substring(i, end - i));
                    i = end;
                }
            }
            return words;
        }

        /// <summary>The text after the first <paramref name="skip"/> words, as typed (one pair of quotes around it removed).</summary>
        public static string Rest(string line, int skip)
        {
            int i = 0;
            for (int w = 0; w < skip; w++)
            {
                while (i < line.Length && char.IsWhiteSpace(line[i]))
                {
                    i++;
                }
                if (i < line.Length && line[i] == '"')
                {
                    int end = line.IndexOf('"', i + 1);
                    i = end < 0 ? line.Length : end + 1;
                }
                else
                {
                    while (i < line.Length && !char.IsWhiteSpace(line[i]))
                    {
                        i++;
                    }
                }
            }
            string rest = line.Substring(Math.Min(i, line.Length)).Trim();
            if (rest.Length >= 2 && rest[0] == '"' && rest[rest.Length - 1] == '"')
            {
                rest = rest.Substring(1, rest.Length - 2);
            }
            return rest;
        }
    }

    /// <summary>Counts the app's HTTP requests in flight (the System.Net.Http diagnostic events).</summary>
    internal sealed class HttpTracker : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>
    {
        private static int inFlight;
        private static bool started;

        public static int InFlight
        {
            get { return Volatile.Read(ref inFlight); }
        }

        public static void Start()
        {
            if (started)
            {
                return;
            }
            started = true;
            DiagnosticListener.AllListeners.Subscribe(new HttpTracker());
        }

        public void OnNext(DiagnosticListener listener)
        {
            if (listener.Name == "HttpHandlerDiagnosticListener")
            {
                listener.Subscribe(this, name => name.StartsWith("System.Net.Http.HttpRequestOut", StringComparison.Ordinal));
            }
        }

        public void OnNext(KeyValuePair<string, object> value)
        {
            if (value.Key == "System.Net.Http.HttpRequestOut.Start")
            {
                Interlocked.Increment(ref inFlight);
            }
            else if (value.Key == "System.Net.Http.HttpRequestOut.Stop")
            {
                Interlocked.Decrement(ref inFlight);
            }
        }

        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
        }
    }
}

// Stand-in for Xamarin.Forms.Platform.Android's AndroidPlatformServices, AndroidDeviceInfo, ticker,
// ResourcesProvider and Deserializer, without a screen: the main thread is the Android main looper
// (Mono.Android stand-in), timers and the animation ticker are delayed messages on it, the
// application store is the app's files folder under $HOME.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    internal sealed class AndroidPlatformServices : IPlatformServices
    {
        private static readonly HttpClient http = new HttpClient();
        private readonly Handler handler = new Handler(Looper.MainLooper);

        public bool IsInvokeRequired
        {
            get { return !Looper.MainLooper.IsCurrentThread; }
        }

        public OSAppTheme RequestedTheme
        {
            // This stub always reports Light, while Xamarin.Forms on Android reads the night-mode
            // bits of the current configuration.
            get { return OSAppTheme.Light; }
        }

        public string RuntimePlatform
        {
            get { return Device.Android; }
        }

        public void BeginInvokeOnMainThread(Action action)
        {
            handler.Post(action);
        }

        public Ticker CreateTicker()
        {
            return new LooperTicker();
        }

        /// <summary>The loaded assemblies, with the app's own references loaded too.</summary>
        public Assembly[] GetAssemblies()
        {
            // Xamarin.Forms on Android returns the domain's assemblies as they stand; this stub
            // drops dynamic ones and loads each non-framework reference not yet present. The list
            // grows while the loop walks it, so a newly loaded assembly's references are followed
            // too.
            var loaded = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToList();
            var names = new HashSet<string>(loaded.Select(a => a.GetName().Name));
            for (int i = 0; i < loaded.Count; i++)
            {
                if (IsFramework(loaded[i].GetName().Name))
                {
                    continue;
                }
                foreach (var reference in loaded[i].GetReferencedAssemblies())
                {
                    if (IsFramework(reference.Name) || names.Contains(reference.Name))
                    {
                        continue;
                    }
                    try
                    {
                        loaded.Add(Assembly.Load(reference));
                        names.Add(reference.Name);
                    }
                    catch (IOException)
                    {
                    }
                }
            }
            return loaded.ToArray();
        }

        private static bool IsFramework(string name)
        {
            return name.StartsWith("System", StringComparison.Ordinal) || name.StartsWith("Microsoft.", StringComparison.Ordinal)
                || name == "mscorlib" || name == "netstandard";
        }

        public string GetHash(string input)
        {
            return GetMD5Hash(input);
        }

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
                var sb = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>Android's sizes in scaled pixels.</summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro:
                    return 10;
                case NamedSize.Small:
                    return 14;
                case NamedSize.Medium:
                    return 17;
                case NamedSize.Large:
                    return 22;
                case NamedSize.Body:
                    return 16;
                case NamedSize.Caption:
                    return 12;
                case NamedSize.Header:
                    return 96;
                case NamedSize.Subtitle:
                    return 16;
                case NamedSize.Title:
                    return 24;
                default:
                    return 14;
            }
        }

        public Color GetNamedColor(string name)
        {
            // Every name gives Color.Default in this stub, while Xamarin.Forms on Android maps its
            // known Android colour names to resource colours.
            return Color.Default;
        }

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            var response = await http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }

        public IIsolatedStorageFile GetUserStoreForApplication()
        {
            return new AppStorage();
        }

        public void OpenUriAction(Uri uri)
        {
            global::Android.App.Application.Context.StartActivity(new global::Android.Content.Intent(global::Android.Content.Intent.ActionView, global::Android.Net.Uri.Parse(uri.ToString())));
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            long ms = (long)interval.TotalMilliseconds;
            Action tick = null;
            tick = () =>
            {
                if (callback())
                {
                    handler.PostDelayed(tick, ms);
                }
            };
            handler.PostDelayed(tick, ms);
        }

        /// <summary>Android's platform cannot quit an app; like it, this only reports that.</summary>
        public void QuitApplication()
        {
            Log.Warning("QuitApplication", "Android does not support quitting an application.");
        }

        /// <summary>Nothing is drawn, so a view's native content has no size.</summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            return new SizeRequest(Size.Zero);
        }
    }

    /// <summary>
    /// A frame here is a message posted 16 ms after the previous frame ends, so SendSignals' own
    /// run time stretches each period; Xamarin.Forms on Android drives its ticker from a
    /// ValueAnimator instead.
    /// </summary>
    internal sealed class LooperTicker : Ticker
    {
        private readonly Handler handler = new Handler(Looper.MainLooper);
        private bool enabled;

        protected override void EnableTimer()
        {
            if (enabled)
            {
                return;
            }
            enabled = true;
            handler.PostDelayed(Frame, 16);
        }

        protected override void DisableTimer()
        {
            enabled = false;
        }

        private void Frame()
        {
            if (!enabled)
            {
                return;
            }
            SendSignals();
            if (enabled)
            {
                handler.PostDelayed(Frame, 16);
            }
        }
    }

    internal sealed class AndroidDeviceInfo : DeviceInfo
    {
        private readonly global::Android.Views.Display display = global::Android.Views.WindowManager.Default.DefaultDisplay;

        public AndroidDeviceInfo()
        {
            // Orientation is set once here from the display, whereas Xamarin.Forms on Android
            // updates it when the configuration changes.
            CurrentOrientation = display.Width > display.Height ? DeviceOrientation.Landscape : DeviceOrientation.Portrait;
        }

        public override Size PixelScreenSize
        {
            get { return new Size(display.Width, display.Height); }
        }

        public override Size ScaledScreenSize
        {
            get { return new Size(display.Width / ScalingFactor, display.Height / ScalingFactor); }
        }

        public override double ScalingFactor
        {
            get { return display.Density; }
        }
    }

    internal sealed class ResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            var resources = new ResourceDictionary();
            // The Android provider builds these styles from the theme's text appearances; here
            // each carries only a fixed font size.
            resources[Device.Styles.TitleStyleKey] = LabelStyle(22);
            resources[Device.Styles.SubtitleStyleKey] = LabelStyle(16);
            resources[Device.Styles.BodyStyleKey] = LabelStyle(14);
            resources[Device.Styles.CaptionStyleKey] = LabelStyle(12);
            resources[Device.Styles.ListItemTextStyleKey] = LabelStyle(16);
            resources[Device.Styles.ListItemDetailTextStyleKey] = LabelStyle(14);
            return resources;
        }

        private static Style LabelStyle(double fontSize)
        {
            var style = new Style(typeof(Label));
            style.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = fontSize });
            return style;
        }
    }

    /// <summary>Application.Properties, kept as Android's platform keeps them: a DataContract file in the app store.</summary>
    internal sealed class Deserializer : IDeserializer
    {
        private const string PropertyStoreFile = "PropertyStore.forms";

        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            string path = Path.Combine(AppStorage.Root, PropertyStoreFile);
            if (!File.Exists(path))
            {
                return Task.FromResult<IDictionary<string, object>>(null);
            }
            // Here the read runs on the caller's thread and an unreadable store throws, whereas
            // Xamarin.Forms on Android reads on a worker task and logs such a failure, returning
            // null.
            using (var stream = File.OpenRead(path))
            {
                if (stream.Length == 0)
                {
                    return Task.FromResult<IDictionary<string, object>>(null);
                }
                var reader = XmlDictionaryReader.CreateBinaryReader(stream, XmlDictionaryReaderQuotas.Max);
                var serializer = new DataContractSerializer(typeof(Dictionary<string, object>));
                return Task.FromResult<IDictionary<string, object>>((IDictionary<string, object>)serializer.ReadObject(reader));
            }
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            properties = new Dictionary<string, object>(properties);
            Directory.CreateDirectory(AppStorage.Root);
            string path = Path.Combine(AppStorage.Root, PropertyStoreFile);
            string temp = path + ".tmp";
            using (var stream = File.Create(temp))
            using (var writer = XmlDictionaryWriter.CreateBinaryWriter(stream))
            {
                var serializer = new DataContractSerializer(typeof(Dictionary<string, object>));
                serializer.WriteObject(writer, properties);
                writer.Flush();
            }
            File.Copy(temp, path, true);
            File.Delete(temp);
            return Task.CompletedTask;
        }
    }

    internal sealed class AppStorage : IIsolatedStorageFile
    {
        /// <summary>The app's files folder (Android's Context.FilesDir), which is the app's personal folder.</summary>
        public static string Root
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create); }
        }

        private static string Full(string path)
        {
            return Path.Combine(Root, path);
        }

        public Task CreateDirectoryAsync(string path)
        {
            Directory.CreateDirectory(Full(path));
            return Task.CompletedTask;
        }

        public Task<bool> GetDirectoryExistsAsync(string path)
        {
            return Task.FromResult(Directory.Exists(Full(path)));
        }

        public Task<bool> GetFileExistsAsync(string path)
        {
            return Task.FromResult(File.Exists(Full(path)));
        }

        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path)
        {
            return Task.FromResult(new DateTimeOffset(File.GetLastWriteTime(Full(path))));
        }

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access)
        {
            return OpenFileAsync(path, mode, access, FileShare.Read);
        }

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
        {
            // Missing parent folders are created here, which an isolated store's OpenFile does not
            // do.
            Directory.CreateDirectory(Path.GetDirectoryName(Full(path)));
            return Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
        }
    }
}

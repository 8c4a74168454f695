using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using FensaZo.Shared.BL;
using SQLite;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;

namespace FensaZo.Tests
{
    /// <summary>
    /// Puts the minimum of a platform in place so the app's own code can run in a test:
    /// DependencyService lookups work, and ISQLite opens plain database files in a temp folder.
    /// </summary>
    public static class TestApp
    {
        private static readonly object locker = new object();
        private static bool initialized;

        public static string DataFolder { get; } = Path.Combine(Path.GetTempPath(), "fensazo-tests-" + Guid.NewGuid().ToString("N"));

        public static void Init()
        {
            lock (locker)
            {
                if (initialized)
                    return;
                Directory.CreateDirectory(DataFolder);
                Device.PlatformServices = new HeadlessPlatformServices();
                DependencyService.RegisterSingleton<ISQLite>(new FileSQLite(DataFolder));
                initialized = true;
            }
        }

        private class FileSQLite : ISQLite
        {
            private readonly string folder;

            public FileSQLite(string folder)
            {
                this.folder = folder;
            }

            public SQLiteConnection GetConnection(string fileName, string licenseKey, string key, bool reset)
            {
                var path = Path.Combine(folder, fileName);
                if (reset && File.Exists(path))
                    File.Delete(path);
                return new SQLiteConnection(path);
            }

            public bool Exists(string fileName) => File.Exists(Path.Combine(folder, fileName));

            public void Delete(string fileName) => File.Delete(Path.Combine(folder, fileName));
        }

        private class HeadlessPlatformServices : IPlatformServices
        {
            public bool IsInvokeRequired => false;

            public OSAppTheme RequestedTheme => OSAppTheme.Unspecified;

            public string RuntimePlatform => "Test";

            public void BeginInvokeOnMainThread(Action action) => action();

            public Ticker CreateTicker() => throw new NotSupportedException();

            public Assembly[] GetAssemblies() => new Assembly[0];

            public string GetHash(string input) => input;

            public string GetMD5Hash(string input) => input;

            public Color GetNamedColor(string name) => Color.Default;

            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;

            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest();

            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();

            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

            public void OpenUriAction(Uri uri)
            {
            }

            public void QuitApplication()
            {
            }

            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
            }
        }
    }

    /// <summary>Tests that share the app's static state (Data.Instance, the database) run one at a time.</summary>
    [CollectionDefinition("App", DisableParallelization = true)]
    public class AppCollection
    {
    }
}

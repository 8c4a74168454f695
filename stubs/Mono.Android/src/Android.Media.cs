// Stand-in for Mono.Android's Android.Media.MediaPlayer and Android.Content.Res.AssetManager /
// AssetFileDescriptor. Assets are the app's Assets/ files (embedded in the app assembly or beside it).
// Nothing is heard: a started player is listed in MediaPlayer.Played and completes on the main looper.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.OS;

namespace Android.Content.Res
{
    public sealed class AssetFileDescriptor : Java.Lang.Object
    {
        internal AssetFileDescriptor(string name, byte[] data)
        {
            Name = name;
            Data = data;
        }

        public string Name { get; }

        public long Length
        {
            get { return Data.LongLength; }
        }

        internal byte[] Data { get; }
    }

    public sealed class AssetManager : Java.Lang.Object
    {
        public AssetFileDescriptor OpenFd(string fileName)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
            {
                string wanted = ("Assets." + fileName).ToLowerInvariant();
                // Names match here ignoring case and by their ending only, whereas Android's asset
                // names are exact, case-sensitive paths.
                string resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n.ToLowerInvariant().EndsWith(wanted));
                if (resource != null)
                {
                    using (var stream = assembly.GetManifestResourceStream(resource))
                    using (var memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        return new AssetFileDescriptor(fileName, memory.ToArray());
                    }
                }
            }
            string path = Path.Combine(AppContext.BaseDirectory, "Assets", fileName);
            if (File.Exists(path))
            {
                return new AssetFileDescriptor(fileName, File.ReadAllBytes(path));
            }
            throw new Java.IO.FileNotFoundException(fileName);
        }
    }
}

namespace Android.Media
{
    public class MediaPlayer : Java.Lang.Object
    {
        private static readonly List<string> played = new List<string>();

        private readonly Handler handler = new Handler(Looper.MainLooper);
        private Android.Content.Res.AssetFileDescriptor source;
        private bool prepared;
        private bool released;

        /// <summary>The assets played so far, oldest first.</summary>
        public static IReadOnlyList<string> Played
        {
            get { lock (played) { return played.ToArray(); } }
        }

        public event EventHandler Completion;

        public bool IsPlaying { get; private set; }

        public void SetDataSource(Android.Content.Res.AssetFileDescriptor afd)
        {
            if (released)
            {
                throw new Java.Lang.IllegalStateException("MediaPlayer released");
            }
            source = afd;
        }

        public void Prepare()
        {
            if (source == null)
            {
                throw new Java.Lang.IllegalStateException("No data source");
            }
            prepared = true;
        }

        public void Start()
        {
            if (!prepared || released)
            {
                throw new Java.Lang.IllegalStateException("MediaPlayer not prepared");
            }
            IsPlaying = true;
            lock (played)
            {
                played.Add(source.Name);
            }
            // Completion comes at the next pump of the looper whatever the asset's length; Android
            // raises it only when playback reaches the end.
            handler.Post(() =>
            {
                IsPlaying = false;
                Completion?.Invoke(this, EventArgs.Empty);
            });
        }

        public void Release()
        {
            released = true;
            IsPlaying = false;
        }
    }
}

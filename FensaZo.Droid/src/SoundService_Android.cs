using System;
using System.Threading.Tasks;
using Android.App;
using Android.Media;
using FensaZo.Shared.BL;

[assembly: Xamarin.Forms.Dependency(typeof(FensaZo.Droid.SoundService_Android))]

namespace FensaZo.Droid
{
    /// <summary>
    /// Android specific implementation of the sound service: plays a sound
    /// file from the app's assets.
    /// </summary>
    public class SoundService_Android : ISoundService
    {
        public SoundService_Android()
        {
        }

        /// <summary>
        /// Completes when the sound has played; a missing file is logged.
        /// </summary>
        public Task PlaySoundAsync(string fileName)
        {
            var tcs = new TaskCompletionSource<bool>();

            try
            {
                var player = new MediaPlayer();
                var fd = Application.Context.Assets.OpenFd(fileName);

                player.Completion += (sender, e) =>
                {
                    player.Release();
                    tcs.TrySetResult(true);
                };

                player.SetDataSource(fd);
                player.Prepare();
                player.Start();
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Warning, "Could not play sound " + fileName, ex);
                tcs.TrySetResult(false);
            }

            return tcs.Task;
        }
    }
}

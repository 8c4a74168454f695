// Stand-in for Xamarin.Forms.Platform.Android's ColorExtensions.ToAndroid and the
// ResourceManager.GetDrawable(Resources, string) extension (a drawable found by its file name).
using System.IO;
using Android.Content.Res;
using Android.Graphics.Drawables;
using AColor = Android.Graphics.Color;

namespace Xamarin.Forms.Platform.Android
{
    public static class ColorExtensions
    {
        public static AColor ToAndroid(this Color self)
        {
            return new AColor((byte)(byte.MaxValue * self.R), (byte)(byte.MaxValue * self.G), (byte)(byte.MaxValue * self.B), (byte)(byte.MaxValue * self.A));
        }
    }

    public static class ResourceManager
    {
        public static Drawable GetDrawable(this Resources resource, string name)
        {
            string title = Path.GetFileNameWithoutExtension(name);
            int id = resource.GetIdentifier(title, "drawable", null);
            if (id == 0)
            {
                id = resource.GetIdentifier(title.ToLowerInvariant(), "drawable", null);
            }
            return resource.GetDrawable(id);
        }
    }
}

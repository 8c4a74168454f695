// Stand-in for Mono.Android's Android.Util (AndroidException, base of PackageManager.NameNotFoundException)
// and Android.Runtime (PreserveAttribute, so that `using Android.Runtime` resolves).
namespace Android.Util
{
    public class AndroidException : Java.Lang.Exception
    {
        public AndroidException(string message) : base(message)
        {
        }
    }
}

namespace Android.Runtime
{
    [System.AttributeUsage(System.AttributeTargets.All)]
    public sealed class PreserveAttribute : System.Attribute
    {
        public bool AllMembers;
    }
}

// Stand-in for Plugin.Vibrate (package Xam.Plugins.Vibrate): CrossVibrate.Current.Vibration. There is no motor to drive, so it does nothing.
using System;
using Plugin.Vibrate.Abstractions;

namespace Plugin.Vibrate.Abstractions
{
    public interface IVibrate
    {
        void Vibration(TimeSpan? duration = null);
    }
}

namespace Plugin.Vibrate
{
    public static class CrossVibrate
    {
        static readonly IVibrate implementation = new VibrateImpl();

        public static IVibrate Current => implementation;
    }

    internal class VibrateImpl : IVibrate
    {
        public void Vibration(TimeSpan? duration = null)
        {
            // A device without a vibration motor: the real plugin also returns silently then.
        }
    }
}

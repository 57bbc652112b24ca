// Stand-in for the Windows Phone 8.1 SDK: the phone's hardware back button
// (Windows.Phone.UI.Input) and the key codes (Windows.System).
using System;

namespace Windows.Phone.UI.Input
{
    public sealed class BackPressedEventArgs : EventArgs
    {
        internal BackPressedEventArgs()
        {
        }

        /// <summary>Set by a handler that took the press; otherwise the phone leaves the app.</summary>
        public bool Handled { get; set; }
    }

    public static class HardwareButtons
    {
        public static event EventHandler<BackPressedEventArgs> BackPressed;

        /// <summary>The person pressed back: raises BackPressed and tells whether a handler took it.</summary>
        internal static bool Press()
        {
            var args = new BackPressedEventArgs();
            var handler = BackPressed;
            if (handler != null)
            {
                handler(null, args);
            }
            return args.Handled;
        }
    }
}

namespace Windows.System
{
    public enum VirtualKey
    {
        Enter = 13,
    }
}

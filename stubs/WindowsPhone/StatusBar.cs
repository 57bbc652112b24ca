// Stand-in for the Windows Phone 8.1 SDK: Windows.UI.ViewManagement's status bar and its progress
// indicator, which the phone shows (Shell.Progress).
using System.Threading.Tasks;
using Windows.Foundation;
using WindowsPhone;

namespace Windows.UI.ViewManagement
{
    public sealed class StatusBar
    {
        private static readonly StatusBar current = new StatusBar();

        private StatusBar()
        {
            ProgressIndicator = new StatusBarProgressIndicator();
        }

        public StatusBarProgressIndicator ProgressIndicator { get; private set; }

        public static StatusBar GetForCurrentView()
        {
            return current;
        }

        /// <summary>The text phone has no status bar line of its own; showing it changes nothing.</summary>
        public IAsyncAction ShowAsync()
        {
            return AsyncInfo.From(Task.CompletedTask);
        }

        public IAsyncAction HideAsync()
        {
            return AsyncInfo.From(Task.CompletedTask);
        }
    }

    public sealed class StatusBarProgressIndicator
    {
        internal StatusBarProgressIndicator()
        {
        }

        /// <summary>From 0 to 1, or null for a progress that is not known.</summary>
        public double? ProgressValue { get; set; }

        public IAsyncAction ShowAsync()
        {
            Shell.Progress = true;
            return AsyncInfo.From(Task.CompletedTask);
        }

        public IAsyncAction HideAsync()
        {
            Shell.Progress = false;
            return AsyncInfo.From(Task.CompletedTask);
        }
    }
}

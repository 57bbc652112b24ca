using System;
using System.Collections.Generic;
using Windows.Phone.UI.Input;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace WinKee.Common
{
    public class LoadStateEventArgs : EventArgs
    {
        public LoadStateEventArgs(object navigationParameter, Dictionary<string, object> pageState)
        {
            NavigationParameter = navigationParameter;
            PageState = pageState;
        }

        public object NavigationParameter { get; private set; }

        /// <summary>
        /// The state the page saved at this place in the back stack; null on a new navigation.
        /// </summary>
        public Dictionary<string, object> PageState { get; private set; }
    }

    public class SaveStateEventArgs : EventArgs
    {
        public SaveStateEventArgs(Dictionary<string, object> pageState)
        {
            PageState = pageState;
        }

        public Dictionary<string, object> PageState { get; private set; }
    }

    public delegate void LoadStateEventHandler(object sender, LoadStateEventArgs e);

    public delegate void SaveStateEventHandler(object sender, SaveStateEventArgs e);

    /// <summary>
    /// Gives a page its navigation parameter and saved state, keeps the state the page saves
    /// under its place in the back stack, and lets the back button go back a page while the page
    /// is shown.
    /// </summary>
    public class NavigationHelper
    {
        private readonly Page page;
        private string pageKey;

        public NavigationHelper(Page page)
        {
            this.page = page;
            page.Loaded += (sender, e) => HardwareButtons.BackPressed += HardwareButtonsOnBackPressed;
            page.Unloaded += (sender, e) => HardwareButtons.BackPressed -= HardwareButtonsOnBackPressed;
        }

        public event LoadStateEventHandler LoadState;

        public event SaveStateEventHandler SaveState;

        public void OnNavigatedTo(NavigationEventArgs e)
        {
            var frameState = SuspensionManager.SessionStateForFrame(page.Frame);
            pageKey = "Page-" + page.Frame.BackStackDepth;
            Dictionary<string, object> pageState = null;
            if (e.NavigationMode == NavigationMode.New)
            {
                // A new page drops the state kept for its place and for the places after it.
                for (var depth = page.Frame.BackStackDepth; frameState.Remove("Page-" + depth); depth++)
                {
                }
            }
            else if (frameState.ContainsKey(pageKey))
            {
                pageState = (Dictionary<string, object>)frameState[pageKey];
            }

            if (LoadState != null)
            {
                LoadState(this, new LoadStateEventArgs(e.Parameter, pageState));
            }
        }

        public void OnNavigatedFrom(NavigationEventArgs e)
        {
            var pageState = new Dictionary<string, object>();
            if (SaveState != null)
            {
                SaveState(this, new SaveStateEventArgs(pageState));
            }
            SuspensionManager.SessionStateForFrame(page.Frame)[pageKey] = pageState;
        }

        private void HardwareButtonsOnBackPressed(object sender, BackPressedEventArgs e)
        {
            if (!e.Handled && page.Frame != null && page.Frame.CanGoBack)
            {
                e.Handled = true;
                page.Frame.GoBack();
            }
        }
    }
}

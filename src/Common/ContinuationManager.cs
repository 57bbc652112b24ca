using Windows.ApplicationModel.Activation;

namespace WinKee.Common
{
    /// <summary>
    /// Implemented by a page that opens a file picker and takes its result.
    /// </summary>
    public interface IFileOpenPickerContinuable
    {
        void ContinueFileOpenPicker(FileOpenPickerContinuationEventArgs args);
    }

    /// <summary>
    /// Hands the result of a picker to the page shown when the app is activated again.
    /// </summary>
    public class ContinuationManager
    {
        private FileOpenPickerContinuationEventArgs pending;

        public void Continue(IContinuationActivatedEventArgs args)
        {
            pending = args as FileOpenPickerContinuationEventArgs;
            var page = App.RootFrame == null ? null : App.RootFrame.Content as IFileOpenPickerContinuable;
            if (page != null && pending != null)
            {
                var picked = pending;
                pending = null;
                page.ContinueFileOpenPicker(picked);
            }
        }

        /// <summary>
        /// Drops a result that no page has taken yet, so it is not applied later.
        /// </summary>
        public void MarkAsStale()
        {
            pending = null;
        }
    }
}

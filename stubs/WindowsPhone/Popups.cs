// Stand-in for the Windows Phone 8.1 SDK: Windows.UI.Popups' message dialog, which the phone shows
// (Shell.Dialogs) and answers when the person taps one of its buttons.
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Foundation;
using WindowsPhone;

namespace Windows.UI.Popups
{
    public delegate void UICommandInvokedHandler(IUICommand command);

    public interface IUICommand
    {
        string Label { get; }

        UICommandInvokedHandler Invoked { get; }
    }

    public sealed class UICommand : IUICommand
    {
        public UICommand(string label)
        {
            Label = label;
        }

        public UICommand(string label, UICommandInvokedHandler action)
        {
            Label = label;
            Invoked = action;
        }

        public string Label { get; private set; }

        public UICommandInvokedHandler Invoked { get; private set; }
    }

    public sealed class MessageDialog
    {
        private TaskCompletionSource<IUICommand> answer;

        public MessageDialog(string content)
        {
            Content = content;
            Commands = new List<IUICommand>();
        }

        public MessageDialog(string content, string title)
            : this(content)
        {
            Title = title;
        }

        public string Title { get; set; }

        public string Content { get; private set; }

        public IList<IUICommand> Commands { get; private set; }

        /// <summary>Shows the dialog over the app; ends with the command the person taps.</summary>
        public IAsyncOperation<IUICommand> ShowAsync()
        {
            answer = new TaskCompletionSource<IUICommand>(TaskCreationOptions.RunContinuationsAsynchronously);
            Shell.Dialogs.Add(this);
            return AsyncInfo.From(answer.Task);
        }

        /// <summary>
        /// The person tapped a button (null: the phone's own close button, shown when Commands is
        /// empty). Called by the phone on the UI thread.
        /// </summary>
        internal void Answer(IUICommand command)
        {
            Shell.Dialogs.Remove(this);
            try
            {
                if (command != null && command.Invoked != null)
                {
                    command.Invoked(command);
                }
            }
            finally
            {
                answer.TrySetResult(command);
            }
        }
    }
}

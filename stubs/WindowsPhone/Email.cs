// Stand-in for the Windows Phone 8.1 SDK: Windows.ApplicationModel.Email's compose window, which
// the phone shows (Shell.Compose); nothing is sent.
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Foundation;
using WindowsPhone;

namespace Windows.ApplicationModel.Email
{
    public sealed class EmailRecipient
    {
        public EmailRecipient(string address)
        {
            Address = address;
        }

        public string Address { get; private set; }
    }

    public sealed class EmailMessage
    {
        public EmailMessage()
        {
            To = new List<EmailRecipient>();
        }

        public string Subject { get; set; }

        public string Body { get; set; }

        public IList<EmailRecipient> To { get; private set; }
    }

    public static class EmailManager
    {
        /// <summary>
        /// Completes at once and keeps only the last message in Shell.Compose; the platform opens
        /// the mail compose window.
        /// </summary>
        public static IAsyncAction ShowComposeNewEmailAsync(EmailMessage message)
        {
            Shell.Compose = message;
            return AsyncInfo.From(Task.CompletedTask);
        }
    }
}

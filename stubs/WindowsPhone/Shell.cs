// Stand-in for the Windows Phone 8.1 SDK: what the phone shows over the app and waits for the
// person to answer. The runtime types put themselves here; the text phone prints and answers them.
using System;
using System.Collections.Generic;
using System.IO;
using Windows.ApplicationModel.Email;
using Windows.Storage.Pickers;

namespace WindowsPhone
{
    internal static class Shell
    {
        /// <summary>The folder that holds the app's data: PHONE_APPDATA, else ./AppData.</summary>
        public static string AppData
        {
            get
            {
                var path = Path.GetFullPath(Environment.GetEnvironmentVariable("PHONE_APPDATA") ?? "AppData");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>Dialogs shown over the app (MessageDialog, ContentDialog), newest last.</summary>
        public static readonly List<object> Dialogs = new List<object>();

        /// <summary>The file picker waiting for the person, or null.</summary>
        public static FileOpenPicker Picker;

        /// <summary>The e-mail compose window that the app opened, or null.</summary>
        public static EmailMessage Compose;

        /// <summary>Whether the status bar's progress indicator shows.</summary>
        public static bool Progress;
    }
}

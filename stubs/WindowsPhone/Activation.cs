// Stand-in for the Windows Phone 8.1 SDK: Windows.ApplicationModel's package identity, suspension
// and the activation arguments that the phone hands the app.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Windows.Foundation.Collections;
using Windows.Storage;

namespace Windows.ApplicationModel
{
    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }

    public sealed class PackageId
    {
        internal PackageId(PackageVersion version)
        {
            Version = version;
        }

        public PackageVersion Version { get; private set; }
    }

    /// <summary>The app's package, as its Package.appxmanifest in the app's folder names it.</summary>
    public sealed class Package
    {
        private static Package current;

        private Package(PackageId id)
        {
            Id = id;
        }

        public static Package Current
        {
            get
            {
                if (current == null)
                {
                    var manifest = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Package.appxmanifest"));
                    var version = manifest.Descendants().First(e => e.Name.LocalName == "Identity").Attribute("Version").Value;
                    var parts = version.Split('.').Select(ushort.Parse).ToArray();
                    current = new Package(new PackageId(new PackageVersion { Major = parts[0], Minor = parts[1], Build = parts[2], Revision = parts[3] }));
                }
                return current;
            }
        }

        public PackageId Id { get; private set; }
    }

    public sealed class SuspendingEventArgs
    {
        internal SuspendingEventArgs()
        {
            SuspendingOperation = new SuspendingOperation();
        }

        public SuspendingOperation SuspendingOperation { get; private set; }
    }

    public sealed class SuspendingOperation
    {
        internal SuspendingOperation()
        {
        }

        public SuspendingDeferral GetDeferral()
        {
            return new SuspendingDeferral();
        }
    }

    /// <summary>The phone waits for the app's work to end, so completing a deferral changes nothing here.</summary>
    public sealed class SuspendingDeferral
    {
        internal SuspendingDeferral()
        {
        }

        public void Complete()
        {
        }
    }
}

namespace Windows.ApplicationModel.Activation
{
    /// <summary>
    /// Lacks the platform's Suspended (2) and ClosedByUser (4), so this stub never reports those
    /// states.
    /// </summary>
    public enum ApplicationExecutionState
    {
        NotRunning = 0,
        Running = 1,
        Terminated = 3,
    }

    public interface IActivatedEventArgs
    {
        ApplicationExecutionState PreviousExecutionState { get; }
    }

    public interface IContinuationActivatedEventArgs : IActivatedEventArgs
    {
        ValueSet ContinuationData { get; }
    }

    public sealed class LaunchActivatedEventArgs : IActivatedEventArgs
    {
        internal LaunchActivatedEventArgs(ApplicationExecutionState previousExecutionState)
        {
            PreviousExecutionState = previousExecutionState;
        }

        /// <summary>
        /// Always empty in this stub; on the phone it holds the launch arguments, such as those a
        /// secondary tile carries.
        /// </summary>
        public string Arguments
        {
            get { return ""; }
        }

        public ApplicationExecutionState PreviousExecutionState { get; private set; }
    }

    /// <summary>Another app opened files with this one, while it runs.</summary>
    public sealed class FileActivatedEventArgs : IActivatedEventArgs
    {
        internal FileActivatedEventArgs(IReadOnlyList<IStorageItem> files)
        {
            Files = files;
        }

        public IReadOnlyList<IStorageItem> Files { get; private set; }

        /// <summary>
        /// Fixed at Running here; the platform reports the app's real prior state, such as
        /// NotRunning.
        /// </summary>
        public ApplicationExecutionState PreviousExecutionState
        {
            get { return ApplicationExecutionState.Running; }
        }
    }

    /// <summary>The file picker's answer: the chosen file, or none when the person cancelled.</summary>
    public sealed class FileOpenPickerContinuationEventArgs : IContinuationActivatedEventArgs
    {
        internal FileOpenPickerContinuationEventArgs(IReadOnlyList<StorageFile> files, ValueSet continuationData)
        {
            Files = files;
            ContinuationData = continuationData;
        }

        public IReadOnlyList<StorageFile> Files { get; private set; }

        public ValueSet ContinuationData { get; private set; }

        /// <summary>
        /// Also fixed at Running, though the platform reports Terminated when the app was ended
        /// while the picker was open.
        /// </summary>
        public ApplicationExecutionState PreviousExecutionState
        {
            get { return ApplicationExecutionState.Running; }
        }
    }
}

namespace Windows.ApplicationModel.DataTransfer
{
    /// <summary>Holds the namespace that DatabasePage imports; nothing in it is called.</summary>
    internal static class Placeholder
    {
    }
}

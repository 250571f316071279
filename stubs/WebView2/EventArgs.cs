/*
 * Stand-in for the WebView2 core's event arguments, menu items and enumerations
 * (Microsoft.Web.WebView2.Core) where there is no Windows: only the members the desktop host reads
 * or writes, with internal constructors as in the real package. Enumerations keep the real values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;

namespace Microsoft.Web.WebView2.Core {
    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        internal CoreWebView2NavigationStartingEventArgs(string uri, bool isUserInitiated) {
            Uri = uri;
            IsUserInitiated = isUserInitiated;
        }

        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public bool Cancel { get; set; }
    }

    /// <summary>
    /// Carries nothing in this stub, unlike the real arguments, which also give IsErrorPage and
    /// NavigationId.
    /// </summary>
    public class CoreWebView2ContentLoadingEventArgs : EventArgs {
        internal CoreWebView2ContentLoadingEventArgs() { }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus) {
            IsSuccess = isSuccess;
            WebErrorStatus = webErrorStatus;
        }

        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public enum CoreWebView2WebErrorStatus {
        Unknown = 0,
        Timeout = 7,
        ErrorHttpInvalidServerResponse = 8,
        ConnectionAborted = 9,
        ConnectionReset = 10,
        CannotConnect = 12,
        HostNameNotResolved = 13,
        OperationCanceled = 14
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson, IReadOnlyList<object> additionalObjects) {
            Source = source;
            WebMessageAsJson = webMessageAsJson;
            AdditionalObjects = additionalObjects;
        }

        public string Source { get; }
        public string WebMessageAsJson { get; }
        public IReadOnlyList<object> AdditionalObjects { get; }
    }

    public class CoreWebView2File {
        internal CoreWebView2File(string path) {
            Path = path;
        }

        public string Path { get; }
    }

    public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs {
        private readonly Action resume;

        internal CoreWebView2ContextMenuRequestedEventArgs(Point location, CoreWebView2ContextMenuTarget contextMenuTarget, IList<CoreWebView2ContextMenuItem> menuItems, Action resume) {
            Location = location;
            ContextMenuTarget = contextMenuTarget;
            MenuItems = menuItems;
            this.resume = resume;
        }

        public Point Location { get; }
        public CoreWebView2ContextMenuTarget ContextMenuTarget { get; }
        public IList<CoreWebView2ContextMenuItem> MenuItems { get; }
        public bool Handled { get; set; }
        public int SelectedCommandId { get; set; }

        /// <summary>
        /// Set once a handler has taken a deferral; the browser then waits for it.
        /// </summary>
        internal bool Deferred { get; private set; }

        /// <summary>
        /// The menu waits until the deferral is completed; then resume reads Handled and
        /// SelectedCommandId.
        /// </summary>
        public CoreWebView2Deferral GetDeferral() {
            Deferred = true;
            return new CoreWebView2Deferral(resume);
        }
    }

    public class CoreWebView2Deferral {
        private Action complete;

        internal CoreWebView2Deferral(Action complete) {
            this.complete = complete;
        }

        /// <summary>
        /// Resumes the waiting event once; later calls do nothing.
        /// </summary>
        public void Complete() {
            Interlocked.Exchange(ref complete, null)?.Invoke();
        }
    }

    public class CoreWebView2ContextMenuTarget {
        internal CoreWebView2ContextMenuTarget(bool isEditable) {
            IsEditable = isEditable;
        }

        public bool IsEditable { get; }
    }

    public class CoreWebView2ContextMenuItem {
        internal CoreWebView2ContextMenuItem(string label, CoreWebView2ContextMenuItemKind kind, int commandId, Stream icon, IList<CoreWebView2ContextMenuItem> children) {
            Label = label;
            Kind = kind;
            CommandId = commandId;
            Icon = icon;
            Children = children;
        }

        public string Label { get; }
        public CoreWebView2ContextMenuItemKind Kind { get; }
        public int CommandId { get; }
        public Stream Icon { get; }
        public IList<CoreWebView2ContextMenuItem> Children { get; }
        public bool IsEnabled { get; set; } = true;
        public bool IsChecked { get; set; }
    }

    public enum CoreWebView2ContextMenuItemKind {
        Command = 0,
        CheckBox = 1,
        Radio = 2,
        Separator = 3,
        Submenu = 4
    }

    /// <summary>
    /// Lacks the real NewWindow and GetDeferral, so a handler can only set Handled here and cannot
    /// hand over a browser of its own for the popup.
    /// </summary>
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri, bool isUserInitiated) {
            Uri = uri;
            IsUserInitiated = isUserInitiated;
        }

        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs {
        internal CoreWebView2PermissionRequestedEventArgs(string uri, CoreWebView2PermissionKind permissionKind) {
            Uri = uri;
            PermissionKind = permissionKind;
        }

        public string Uri { get; }
        public CoreWebView2PermissionKind PermissionKind { get; }
        public CoreWebView2PermissionState State { get; set; }
        public bool SavesInProfile { get; set; }
    }

    public enum CoreWebView2PermissionKind {
        UnknownPermission = 0,
        Microphone = 1,
        Camera = 2,
        Geolocation = 3,
        Notifications = 4,
        OtherSensors = 5,
        ClipboardRead = 6,
        MultipleAutomaticDownloads = 7,
        FileReadWrite = 8,
        Autoplay = 9,
        LocalFonts = 10,
        MidiSystemExclusiveMessages = 11,
        WindowManagement = 12,
        PersistentStorage = 13
    }

    public enum CoreWebView2PermissionState {
        Default = 0,
        Allow = 1,
        Deny = 2
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs {
        internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind processFailedKind) {
            ProcessFailedKind = processFailedKind;
        }

        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
    }

    public enum CoreWebView2ProcessFailedKind {
        BrowserProcessExited = 0,
        RenderProcessExited = 1,
        RenderProcessUnresponsive = 2,
        FrameRenderProcessExited = 3,
        UtilityProcessExited = 4,
        SandboxHelperProcessExited = 5,
        GpuProcessExited = 6,
        PpapiPluginProcessExited = 7,
        PpapiBrokerProcessExited = 8,
        UnknownProcessExited = 9
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs {
        internal CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation downloadOperation) {
            DownloadOperation = downloadOperation;
        }

        public CoreWebView2DownloadOperation DownloadOperation { get; }
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadOperation {
        internal CoreWebView2DownloadOperation(string uri) {
            Uri = uri;
        }

        public string Uri { get; }
    }
}

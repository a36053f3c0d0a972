// Stand-ins for the Windows host: the Windows Runtime types that author_share calls, its share broker
// and dialog. This WindowsRuntimeMarshal takes the place of mscorlib's, which Mono does not implement.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;

namespace Windows.Foundation
{
    /// <summary>
    /// Unlike the Windows Runtime enum, this one has no Canceled member, so an operation here can
    /// never report being canceled.
    /// </summary>
    public enum AsyncStatus { Started, Completed, Error }

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    /// <summary>Started until its task ends, then Completed, or Error and GetResults throws.</summary>
    public sealed class AsyncOperation<TResult>
    {
        readonly Task<TResult> task;

        internal AsyncOperation(Task<TResult> task)
        {
            this.task = task;
        }

        public AsyncStatus Status => !task.IsCompleted ? AsyncStatus.Started : task.IsFaulted ? AsyncStatus.Error : AsyncStatus.Completed;

        public TResult GetResults() => task.GetAwaiter().GetResult();
    }
}

namespace Windows.Storage
{
    public interface IStorageItem
    {
        string Path { get; }
    }

    public sealed class StorageFile : IStorageItem
    {
        public string Path { get; private set; }

        public string Name => System.IO.Path.GetFileName(Path);

        public static AsyncOperation<StorageFile> GetFileFromPathAsync(string path) =>
            new AsyncOperation<StorageFile>(Task.Run(() => File.Exists(path)
                ? new StorageFile { Path = path }
                : throw new FileNotFoundException("The file was not found: " + path, path)));
    }
}

namespace Windows.ApplicationModel.DataTransfer
{
    public sealed class DataTransferManager
    {
        public event TypedEventHandler<DataTransferManager, DataRequestedEventArgs> DataRequested;
        public event TypedEventHandler<DataTransferManager, TargetApplicationChosenEventArgs> TargetApplicationChosen;

        /// <summary>Asks for the data, then opens a share sheet listing the files: Enter with an app's name
        /// picks it, Esc closes. It stays in front of the window and gives focus back when it closes.</summary>
        internal void ShowShareUI(Form window)
        {
            var args = new DataRequestedEventArgs();
            DataRequested?.Invoke(this, args);
            var data = args.Request.Data;
            var sheet = new Form { Text = data.Properties.Title, KeyPreview = true };
            var target = new TextBox { Dock = DockStyle.Bottom };
            sheet.Controls.Add(new Label { Dock = DockStyle.Fill, Text = string.Join("\n", data.Items.Select(i => i.Path)) });
            sheet.Controls.Add(target);
            sheet.KeyDown += (sender, e) =>
            {
                var picked = e.KeyCode == Keys.Enter && target.Text != "";
                if (picked) TargetApplicationChosen?.Invoke(this, new TargetApplicationChosenEventArgs { ApplicationName = target.Text });
                if (picked || e.KeyCode == Keys.Escape) sheet.Close();
            };
            EventHandler keepInFront = delegate { sheet.Activate(); };
            sheet.Shown += delegate { sheet.BeginInvoke((MethodInvoker) sheet.Activate); };
            sheet.FormClosed += delegate
            {
                window.Activated -= keepInFront;
                window.Activate();
            };
            window.Activated += keepInFront;
            sheet.Show(window);
        }
    }

    public sealed class DataRequestedEventArgs
    {
        public DataRequest Request { get; } = new DataRequest();
    }

    public sealed class DataRequest
    {
        public DataPackage Data { get; } = new DataPackage();
    }

    public sealed class DataPackage
    {
        internal List<IStorageItem> Items = new List<IStorageItem>();

        public DataPackagePropertySet Properties { get; } = new DataPackagePropertySet();

        public void SetStorageItems(IEnumerable<IStorageItem> items)
        {
            Items = items.ToList();
        }
    }

    public sealed class DataPackagePropertySet
    {
        public string Title { get; set; }
    }

    public sealed class TargetApplicationChosenEventArgs
    {
        public string ApplicationName { get; internal set; }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeMarshal
    {
        /// <summary>The share broker's factory, the one that author_share asks for.</summary>
        public static object GetActivationFactory(Type type)
        {
            // The type argument is ignored and a share broker comes back for any type, whereas the
            // real method returns the activation factory of the Windows Runtime type it is given.
            return new ShareBroker();
        }
    }

    /// <summary>Gives each window one DataTransferManager and opens its share sheet.</summary>
    sealed class ShareBroker : IDataTransferManagerInterop
    {
        static readonly Dictionary<IntPtr, DataTransferManager> managers = new Dictionary<IntPtr, DataTransferManager>();

        /// <summary>
        /// The riid argument is ignored here, while the Windows interop method returns the
        /// interface that riid asks for.
        /// </summary>
        public IntPtr GetForWindow(IntPtr appWindow, ref Guid riid)
        {
            if (!managers.ContainsKey(appWindow)) managers[appWindow] = new DataTransferManager();
            return Marshal.GetIUnknownForObject(managers[appWindow]);
        }

        public void ShowShareUIForWindow(IntPtr appWindow)
        {
            managers[appWindow].ShowShareUI((Form) Control.FromHandle(appWindow));
        }
    }
}

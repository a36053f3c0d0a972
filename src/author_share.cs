/*
 * Shows the Windows share sheet for one file, given by path on the command line, and reports the
 * outcome as the process exit code. A 2x2, almost fully transparent, topmost form without a
 * taskbar entry owns the share UI. When that form is shown, its handler loads the file, gets a
 * DataTransferManager for the form's window through the COM interop interface, and opens the
 * sheet. The code starts at 3 and becomes 0 when a target app is chosen, or 2 on an error. Timers
 * close the form in each case, which ends Application.Run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Windows.Forms;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;

/// <summary>
/// COM interface on the DataTransferManager activation factory that lets a desktop window host the
/// share UI.
/// </summary>
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8")]
interface IDataTransferManagerInterop
{
    IntPtr GetForWindow(IntPtr appWindow, ref Guid riid);
    void ShowShareUIForWindow(IntPtr appWindow);
}

static class AuthorShare
{
    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// Stays 3 when the sheet closes or times out without a choice.
    /// </summary>
    static int code = 3;

    [STAThread]
    static int Main(string[] argv)
    {
        if (argv.Length < 1) return 2;
        var path = argv[0];
        var title = argv.Length > 1 ? argv[1] : "";
        // Both coordinates are read only when at least four arguments are given; with three,
        // argv[2] is ignored and the form is centred on the primary screen's working area.
        int x = argv.Length > 3 ? int.Parse(argv[2]) : Screen.PrimaryScreen.WorkingArea.Width / 2;
        int y = argv.Length > 3 ? int.Parse(argv[3]) : Screen.PrimaryScreen.WorkingArea.Height / 2;
        var f = new Form
        {
            ShowInTaskbar = false,
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            Size = new Size(2, 2),
            Location = new Point(x, y),
            Opacity = 0.01,
            TopMost = true,
            Text = title
        };
        // Closes the form after two minutes whatever happens.
        var deadline = new System.Windows.Forms.Timer { Interval = 120000 };
        deadline.Tick += delegate { f.Close(); };
        deadline.Start();
        f.Shown += delegate
        {
            try
            {
                SetForegroundWindow(f.Handle);
                var op = StorageFile.GetFileFromPathAsync(path);
                // Polls instead of awaiting and keeps pumping messages, because this handler runs
                // on the UI thread; GetResults then throws if loading failed, which the catch
                // turns into code 2.
                while (op.Status == AsyncStatus.Started)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                var file = op.GetResults();
                var interop = (IDataTransferManagerInterop) WindowsRuntimeMarshal.GetActivationFactory(typeof(DataTransferManager));
                var iid = new Guid("a5caee9b-8708-49d1-8d36-67d25a8da00c");
                var ptr = interop.GetForWindow(f.Handle, ref iid);
                var dtm = (DataTransferManager) Marshal.GetObjectForIUnknown(ptr);
                // Releases the pointer's reference once the object wrapper for it has been
                // obtained.
                Marshal.Release(ptr);
                dtm.DataRequested += delegate (DataTransferManager sender, DataRequestedEventArgs args)
                {
                    var p = args.Request.Data;
                    // Falls back to the file's name when no title argument was given.
                    p.Properties.Title = string.IsNullOrEmpty(title) ? file.Name : title;
                    p.SetStorageItems(new List<IStorageItem> { file });
                };
                dtm.TargetApplicationChosen += (sender, args) =>
                {
                    code = 0;
                    Console.WriteLine("chosen " + args.ApplicationName);
                    // After a choice, the form stays open for 20 s more before closing.
                    var t = new System.Windows.Forms.Timer { Interval = 20000 };
                    t.Tick += delegate { f.Close(); };
                    t.Start();
                };
                interop.ShowShareUIForWindow(f.Handle);
                // The form gets activation back when the sheet is dismissed; if no target was
                // chosen by then, a one-shot check closes it 1.5 s later, but only if the form is
                // still the active one.
                f.Activated += delegate
                {
                    if (code != 0)
                    {
                        var t = new System.Windows.Forms.Timer { Interval = 1500 };
                        t.Tick += delegate
                        {
                            t.Stop();
                            if (code != 0 && Form.ActiveForm == f) f.Close();
                        };
                        t.Start();
                    }
                };
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                // Exit code 2 is also used when no path is given.
                code = 2;
                f.Close();
            }
        };
        Application.Run(f);
        return code;
    }
}

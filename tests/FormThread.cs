/*
 * Test helper: a MainForm with its handle on an STA thread running a message loop, so that work
 * sent with BeginInvoke runs as it does in the host.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace Eltero.Desktop.Tests {
    sealed class FormThread : IDisposable {
        readonly Thread thread;
        internal MainForm Form;
        internal readonly Options Options;

        internal FormThread(bool windowed = true) {
            Options = ServiceTests.Options(ServiceTests.Root);
            Options.Windowed = windowed;
            var ready = new ManualResetEventSlim();
            thread = new Thread(delegate() {
                Form = new MainForm(Options);
                Form.CreateControl();
                var handle = Form.Handle;
                ready.Set();
                Application.Run();
                Form.Dispose();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
        }

        internal T Invoke<T>(Func<T> work) { return (T)Form.Invoke(work); }

        public void Dispose() {
            Form.BeginInvoke((Action)Application.ExitThread);
            thread.Join();
        }
    }
}

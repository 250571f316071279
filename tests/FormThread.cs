/*
 * Test helper: a MainForm with its handle on the one STA thread of the test process that runs a
 * message loop (Mono's Windows Forms hangs when a second UI thread starts after the first ended),
 * so that work sent with BeginInvoke runs as it does in the host.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace Eltero.Desktop.Tests {
    sealed class FormThread : IDisposable {
        static readonly Control Loop = StartLoop();
        internal readonly MainForm Form;
        internal readonly Options Options;

        static Control StartLoop() {
            Control loop = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(delegate() {
                loop = new Control();
                loop.CreateControl();
                var handle = loop.Handle;
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return loop;
        }

        internal FormThread(bool windowed = true) {
            Options = ServiceTests.Options(ServiceTests.Root);
            Options.Windowed = windowed;
            Form = (MainForm)Loop.Invoke((Func<MainForm>)delegate {
                var form = new MainForm(Options);
                form.CreateControl();
                var handle = form.Handle;
                return form;
            });
        }

        internal T Invoke<T>(Func<T> work) { return (T)Form.Invoke(work); }

        public void Dispose() { Loop.Invoke((Action)Form.Dispose); }
    }
}

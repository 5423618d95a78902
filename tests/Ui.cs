using System;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>One WinForms thread with a message loop for every test's windows.</summary>
internal static class Ui {
    private static readonly Control Host = Start();

    private static Control Start() {
        Control host = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() => {
            host = new Control();
            host.CreateControl();
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return host;
    }

    /// <summary>Runs on the UI thread; a thread that Mono's WinForms ended fails here instead of hanging.</summary>
    internal static T Run<T>(Func<T> action) {
        var call = Host.BeginInvoke(action);
        if (!call.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(30))) {
            throw new TimeoutException();
        }
        return (T)Host.EndInvoke(call);
    }

    internal static void Until(Func<bool> condition) {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!Run(condition)) {
            if (DateTime.UtcNow > deadline) {
                throw new TimeoutException();
            }
            Thread.Sleep(50);
        }
    }
}

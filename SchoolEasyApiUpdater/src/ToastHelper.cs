/*
 * Shows each toast on a new STA foreground thread that runs its own dispatcher loop, so Show
 * returns at once. The loop shuts down when the window closes, and the thread keeps the process
 * alive until then.
 */
using System.Threading;
using System.Windows.Threading;

namespace SchoolEasyApiUpdater;

public static class ToastHelper
{
    public static void Show(
        ApiToastType type,
        string currentVersion,
        string latestVersion,
        string message)
    {
        var thread = new Thread(() =>
        {
            var window = new ApiUpdateToastWindow(
                type,
                currentVersion,
                latestVersion,
                message);

            window.Closed += (_, _) =>
                Dispatcher.CurrentDispatcher.BeginInvokeShutdown(
                    DispatcherPriority.Background);

            window.Show();

            Dispatcher.Run();
        });

        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = false;
        thread.Start();
    }
}

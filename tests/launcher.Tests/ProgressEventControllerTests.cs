/*
 * Checks that notices raised on another thread are held back rather than delivered. Handlers
 * record nothing until InvokeAll runs them, and then they fire in the order they were raised, on
 * the thread that calls InvokeAll. RecentState already holds the last state before any delivery.
 */
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Launcher.App.Event;
using Xunit;

namespace Launcher.Tests
{
    public class ProgressEventControllerTests
    {
        [Fact]
        public void Notices_WaitForInvokeAll_AndRunInOrderOnItsThread()
        {
            var control = new ProgressEventController();
            var seen = new List<string>();
            var thread = Thread.CurrentThread;
            // A handler that runs off the test thread appends " elsewhere", so the expected plain
            // "Downloading" proves StateChanged ran on the thread that called InvokeAll.
            control.StateChanged += (sender, e) => seen.Add(e.State + (Thread.CurrentThread == thread ? "" : " elsewhere"));
            control.ProgressChanged += (sender, e) => seen.Add(e.Ratio.ToString());
            control.MessageBox += (sender, e) => seen.Add(e.Message + " " + e.Icon);

            var notifier = new Thread(() =>
            {
                control.NotifyStateChange(this, LauncherState.Downloading);
                control.NotifyProgressChanged(this, 50);
                control.NotifyMessageBox(this, "failed", MessageBoxIcon.Error);
            });
            notifier.Start();
            notifier.Join();

            Assert.Empty(seen);
            Assert.Equal(LauncherState.Downloading, control.RecentState);

            control.InvokeAll();
            Assert.Equal(new[] { "Downloading", "50", "failed Error" }, seen);
        }
    }
}

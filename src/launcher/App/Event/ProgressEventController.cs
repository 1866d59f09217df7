/*
 * Notifications for message boxes, launcher state changes and progress are stored as closures in a
 * queue and run only when InvokeAll is called, so the handlers run on the thread that drains the
 * queue, not the thread that reported. Each Notify method enqueues under the same lock that
 * InvokeAll holds for its whole drain. A report from another thread therefore waits until the
 * current drain finishes.
 */
using System;
using System.Collections.Concurrent;
using System.Windows.Forms;

namespace Launcher.App.Event
{
    public delegate void MessageBoxEventHandler(object sender, MessageBoxEventArgs state);
    public delegate void StateChangeHandler(object sender, StateChangeEventArgs state);
    public delegate void ProgressChangedEventHandler(object sender, ProgressChangedEventArgs args);

    public class ProgressEventController
    {
        /// <summary>
        /// Updated as soon as NotifyStateChange is called, before its handlers run, so it can be
        /// ahead of the last StateChanged event actually delivered.
        /// </summary>
        public LauncherState RecentState { get; private set; } = LauncherState.Initializing;

        private readonly ConcurrentQueue<Action> _eventQueue = new ConcurrentQueue<Action>();
        private readonly object _eventQueueLock = new object();

        private MessageBoxEventHandler _messageBox;
        public event MessageBoxEventHandler MessageBox
        {
            add
            {
                _messageBox += value;
            }
            remove
            {
                _messageBox -= value;
            }
        }

        private StateChangeHandler _stateChanged;
        public event StateChangeHandler StateChanged
        {
            add
            {
                _stateChanged += value;
            }
            remove
            {
                _stateChanged -= value;
            }
        }

        private ProgressChangedEventHandler _progressChanged;
        public event ProgressChangedEventHandler ProgressChanged
        {
            add
            {
                _progressChanged += value;
            }
            remove
            {
                _progressChanged -= value;
            }
        }

        /// <summary>
        /// Runs queued notifications in the order they were enqueued. The lock can be re-entered,
        /// so a handler that calls a Notify method on the same thread adds an item that this same
        /// loop then runs. If a handler throws, the loop stops and the items behind it stay queued
        /// for the next call.
        /// </summary>
        public void InvokeAll()
        {
            lock (_eventQueueLock)
            {
                while (_eventQueue.TryDequeue(out Action action))
                {
                    action?.Invoke();
                }
            }
        }

        public void NotifyMessageBox(object sender, string message, MessageBoxIcon icon)
        {
            lock (_eventQueueLock)
            {
                _eventQueue.Enqueue(() =>
                {
                    // The handler field is read when the action runs, not when it is queued, so
                    // subscribers added before InvokeAll still receive earlier notifications.
                    _messageBox?.Invoke(sender, new MessageBoxEventArgs(message, icon));
                });
            }
        }

        public void NotifyStateChange(object sender, LauncherState state)
        {
            RecentState = state;
            lock (_eventQueueLock)
            {
                _eventQueue.Enqueue(() => 
                {
                    _stateChanged?.Invoke(sender, new StateChangeEventArgs(state));
                });
            }
        }

        public void NotifyProgressChanged(object sender, float ratio)
        {
            lock (_eventQueueLock)
            {
                _eventQueue.Enqueue(() =>
                {
                    _progressChanged?.Invoke(sender, new ProgressChangedEventArgs(ratio));
                });
            }
        }
    }
}

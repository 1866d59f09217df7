/*
 * Three immutable EventArgs carry the launcher's notices: a message with the MessageBox icon to
 * show it with, a new LauncherState, and a progress value. Each value is set once in the
 * constructor and only read afterwards.
 */
using System;
using System.Windows.Forms;

namespace Launcher.App.Event
{
    public class MessageBoxEventArgs : EventArgs
    {
        public string Message { get; }
        public MessageBoxIcon Icon { get; }

        public MessageBoxEventArgs(string message, MessageBoxIcon icon)
        {
            Message = message;
            Icon = icon;
        }
    }

    public class StateChangeEventArgs : EventArgs
    {
        public LauncherState State { get; }

        public StateChangeEventArgs(LauncherState state)
        {
            State = state;
        }
    }

    public class ProgressChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Percent done, 0 to 100, as App reports it.
        /// </summary>
        public float Ratio { get; }

        /// <summary>
        /// ratio is stored as given; nothing here holds it to 0–100.
        /// </summary>
        public ProgressChangedEventArgs(float ratio)
        {
            Ratio = ratio;
        }
    }
}

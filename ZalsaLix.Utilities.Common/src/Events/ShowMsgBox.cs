/*
 * Carries a message-box request through a Prism pub/sub event, since view models cannot show it
 * themselves. The args hold message, title, buttons and icon, or an exception with an error
 * number; when Globals.Silent is set, both constructors pre-fill Answer with
 * Globals.DefaultResult.
 */
using System;
using System.Linq;
using Prism.Events;

namespace ZalsaLix.Utilities.Common.Events
{
    /// <summary>
    /// Event to ask messages be displayed from view models.
    /// View models cannot answer visual messages directly.
    /// </summary>
    public class ShowMsgBox : PubSubEvent<ShowMsgBoxEventArgs>
    {
    }

    public class ShowMsgBoxEventArgs : EventArgs
    {
        /// <summary>
        /// Nullable, so it stays null unless silent mode fills it or other code sets it.
        /// </summary>
        public bool? Answer { get; set; }

        public string Message { get; set; }
        public string Title { get; set; }
        public MessageButtons Buttons { get; set; }
        public MessageIcon Icon { get; set; }
        public Exception Exception { get; set; }
        public int ErrorNumber { get; set; }

        public ShowMsgBoxEventArgs(string message, string title, MessageIcon icon = MessageIcon.Information, MessageButtons buttons = MessageButtons.OK)
        {
            Message = message;
            Title = title;
            Buttons = buttons;
            Icon = icon;

            if (Globals.Silent)
                Answer = Globals.DefaultResult;
        }

        /// <summary>
        /// Leaves Buttons and Icon at their enum defaults.
        /// </summary>
        public ShowMsgBoxEventArgs(string message, Exception ex, string title, int errorNumber = 0)
        {
            Message = message;
            Title = title;
            Exception = ex;
            ErrorNumber = errorNumber;

            if (Globals.Silent)
                Answer = Globals.DefaultResult;
        }
    }
}

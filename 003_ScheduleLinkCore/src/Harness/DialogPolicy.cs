using System;
using System.Collections.Generic;
using System.Linq;

namespace ScheduleLink.Core.Harness
{
    /// <summary>Which button to answer a modal dialog with, and whether that is safe to do unattended.</summary>
    public sealed class DialogAnswer
    {
        internal DialogAnswer(DialogButton button, bool safe, string reason)
        {
            Button = button;
            Safe = safe;
            Reason = reason;
        }

        public DialogButton Button { get; }

        /// <summary>The button's number, to complete the dialog with.</summary>
        public int Code { get { return (int)Button; } }

        /// <summary>True when the button backs out of the operation rather than confirming it.</summary>
        public bool Safe { get; }

        public string Reason { get; }
    }

    /// <summary>
    /// The rule used to clear a modal dialog unattended: press the button that backs out, never the
    /// one that commits. A dialog offering both is answered Cancel so nothing is written.
    /// </summary>
    public static class DialogPolicy
    {
        /// <summary>The button a dialog should be completed with, given the buttons it offers.</summary>
        public static DialogAnswer Choose(IReadOnlyCollection<DialogButton> offered)
        {
            // A null or empty list cannot be checked, so the answer is Cancel but not marked safe.
            if (offered == null || offered.Count == 0)
            {
                return new DialogAnswer(DialogButton.Cancel, false,
                    "buttons not known: Cancel pressed blind");
            }

            // The order sets the preference: Cancel, then Close, then No. Yes/No/Cancel is
            // answered Cancel, and Yes/No is answered No.
            foreach (DialogButton backOut in new[] { DialogButton.Cancel, DialogButton.Close, DialogButton.No })
            {
                if (offered.Contains(backOut))
                {
                    return new DialogAnswer(backOut, true, backOut + " backs out");
                }
            }

            // An information-only window has the one button, which is to acknowledge. Cancel would not
            // have closed it.
            if (offered.Count == 1 && offered.Contains(DialogButton.Ok))
            {
                return new DialogAnswer(DialogButton.Ok, true,
                    "information only: OK is the only button");
            }

            // AbortRetryIgnore ends up here: it has no back-out button, so Cancel is sent and
            // flagged as not safe.
            return new DialogAnswer(DialogButton.Cancel, false,
                "no Cancel, Close or No among " + string.Join(", ", offered.Select(b => b.ToString()))
                + ": Cancel pressed blind");
        }

        /// <summary>
        /// The buttons a message box type offers, read from the low four bits of the type.
        /// </summary>
        public static IReadOnlyCollection<DialogButton> MessageBoxButtons(int type)
        {
            // Only the low four bits are read, so icon and default-button flags in the higher bits
            // do not change the buttons.
            switch (type & 15)
            {
                case 0:
                    return new[] { DialogButton.Ok };
                case 1:
                    return new[] { DialogButton.Ok, DialogButton.Cancel };
                case 2:
                    return new[] { DialogButton.Abort, DialogButton.Retry, DialogButton.Ignore };
                case 3:
                    return new[] { DialogButton.Yes, DialogButton.No, DialogButton.Cancel };
                case 4:
                    return new[] { DialogButton.Yes, DialogButton.No };
                case 5:
                    // RetryCancel.
                    return new[] { DialogButton.Retry, DialogButton.Cancel };
                case 6:
                    // CancelTryContinue.
                    return new[] { DialogButton.Cancel, DialogButton.TryAgain, DialogButton.Continue };
                // An unknown type gives no buttons, which Choose answers as a blind Cancel.
                default:
                    return Array.Empty<DialogButton>();
            }
        }
    }
}

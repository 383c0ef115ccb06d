namespace ScheduleLink.Ui.Hosting
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    // How a message box is laid out, and whether its wording follows the rules in
    // message-style.md. These are pure functions of a PopupMessage, so the
    // rules are checked by tests without a device (see MessageEngine for what they encode).
    public static class PopupRules
    {
        /// <summary>Minimum window width in device-independent units: narrow, two buttons or fewer and no links.</summary>
        public const double NarrowWidth = 460;

        /// <summary>Minimum window width in device-independent units: wide, three or more buttons, or any links.</summary>
        public const double WideWidth = 540;

        /// <summary>
        /// How wide a message box should be at least (device-independent units, PopupWindow). It opens
        /// no wider than its work and may shrink on a small screen (screenspec.md): the width is clamped
        /// so it stays on a common 1366x768 laptop even at a large DPI scale, where two narrow buttons
        /// would not fit side by side and would wrap. One line of text and two buttons or fewer might fit
        /// narrower, but one standard size (NarrowWidth) keeps these boxes recognisably the same family.
        /// </summary>
        public static double Width(PopupMessage message)
        {
            // Three or more buttons, or any link, need the wider box so that they do not wrap.
            bool wide = message.ShownButtons.Count > 2
                || message.Links.Count > 0;
            return wide ? WideWidth : NarrowWidth;
        }

        /// <summary>True when any button deletes something (a Yes/No question the user cannot Cancel away).</summary>
        public static bool IsDestructive(PopupMessage message)
            => message.ShownButtons.Any(b => b.Role == PopupRole.Destructive);

        /// <summary>
        /// Which button Esc and the close box press (message-style.md): the cancel button when there is
        /// one; a single-button box has no other choice, so that button is Cancel too; on a destructive
        /// question "No" is Cancel even though it is the default answer; Stop on a yes/no/stop box. If
        /// there is still no cancel button the last non-destructive button is used, or the last button.
        /// A popup shown without buttons can still be closed, through its last link.
        /// </summary>
        public static string CancelId(PopupMessage message)
        {
            // An explicit Cancel set by the caller always wins, even when it points at a
            // destructive button.
            if (message.CancelId.Length > 0)
            {
                return message.CancelId;
            }

            var buttons = message.ShownButtons;
            // A single button is also the cancel answer, even when it is destructive.
            if (buttons.Count == 1)
            {
                return buttons[0].Id;
            }

            // The order of CancelWords decides ties: a box with both No and OK cancels with No. A
            // destructive button never matches.
            foreach (string word in CancelWords)
            {
                if (buttons.Any(b => b.Id == word && b.Role != PopupRole.Destructive))
                {
                    return word;
                }
            }

            // With no known cancel word, the last non-destructive button is used.
            PopupButton last = buttons.LastOrDefault(b => b.Role != PopupRole.Destructive);
            if (last != null)
            {
                return last.Id;
            }

            // Only destructive buttons are left, so the last one is returned; DefaultId then
            // steers Enter away from it.
            if (buttons.Count > 0)
            {
                return buttons[buttons.Count - 1].Id;
            }

            // With no buttons, the last link closes the box; with neither, the id is OK.
            return message.Links.Count > 0 ? message.Links[message.Links.Count - 1].Id : "OK";
        }

        /// <summary>
        /// What Enter presses on the box. A destructive question's default is never the delete: the
        /// caller's default when it is safe, else Cancel. With links it is the recommended link, else
        /// the cancel answer. Otherwise the "Recommended" button wins, then the default answer, then the
        /// first button (a box with no buttons gets OK).
        /// </summary>
        public static string DefaultId(PopupMessage message)
        {
            IReadOnlyList<string> answers = message.AnswerIds;
            IReadOnlyList<PopupButton> shown = message.ShownButtons;
            // A default that is not among the answer ids is ignored, as if none were given.
            string wanted = message.DefaultId.Length > 0 && answers.Contains(message.DefaultId)
                ? message.DefaultId
                : string.Empty;

            bool Destructive(string id) => shown.Any(b => b.Id == id && b.Role == PopupRole.Destructive);

            // This check comes before the link branch, so a destructive box with links still never
            // defaults to a delete.
            if (IsDestructive(message))
            {
                // The caller's default when it is not the delete, otherwise Cancel.
                if (wanted.Length > 0 && !Destructive(wanted))
                {
                    return wanted;
                }

                string cancel = CancelId(message);
                if (!Destructive(cancel))
                {
                    return cancel;
                }

                // When even Cancel is destructive, the first non-destructive answer is used; if
                // there is none, Cancel is returned as the last resort.
                return answers.FirstOrDefault(id => !Destructive(id)) ?? cancel;
            }
            else if (message.Links.Count > 0)
            {
                // Arrow keys move between buttons and underlined links in one line, so the link an
                // answer needs is part of the default, not only a click target (message-style.md).
                return RecommendedLink(message) ?? CancelId(message);
            }
            else
            {
                // Recommended beats the caller's DefaultId in a non-destructive box without links.
                PopupButton recommended = shown.FirstOrDefault(b => b.Role == PopupRole.Recommended);
                if (recommended != null)
                {
                    return recommended.Id;
                }

                return wanted.Length > 0 ? wanted : shown.Count > 0 ? shown[0].Id : "OK";
            }
        }

        /// <summary>
        /// The link Enter fires: a link marked <see cref="PopupLink.Recommended"/> wins, then the
        /// DefaultId when a link carries it, else none (Esc still closes, so this answer has a way in).
        /// </summary>
        public static string RecommendedLink(PopupMessage message)
        {
            // The first recommended link wins when several are marked.
            string recommended = message.Links.FirstOrDefault(l => l.Recommended)?.Id;
            if (recommended != null)
            {
                return recommended;
            }

            // Null means Enter fires no link, and DefaultId then falls back to the cancel answer.
            return message.DefaultId.Length > 0
                && message.Links.Any(l => l.Id == message.DefaultId)
                    ? message.DefaultId
                    : null;
        }

        /// <summary>
        /// Which button takes the coral fill, or <c>null</c> when none does (a recommended link holds
        /// the emphasis instead - see <see cref="PopupLink.Recommended"/> and message-style.md). A
        /// Yes/No question is the shipped shape: a link means no button is the answer, and with no link
        /// either the box supplies its answer - a default, or a "Recommended" button, or one non-cancel
        /// answer the user cannot pick wrongly. Several buttons and no default is a real choice, which
        /// the vocabulary leaves to the command. A destructive question never holds the fill, so never
        /// has Enter bound (message-style.md).
        /// </summary>
        public static string CoralId(PopupMessage message)
        {
            // A destructive box has no coral button, whatever its roles say.
            if (IsDestructive(message))
            {
                return null;
            }

            if (message.Links.Count > 0)
            {
                // A recommended link takes the emphasis, so no button is filled.
                return RecommendedLink(message) != null
                    ? null
                    : message.ShownButtons.Count == 1
                        ? message.ShownButtons[0].Id
                        : message.ShownButtons.FirstOrDefault(b => b.Role == PopupRole.Recommended)?.Id;
            }

            if (message.ShownButtons.Count == 1)
            {
                return message.ShownButtons[0].Id;
            }

            // Fewer than two answers with several buttons means no real choice is on offer, so
            // nothing is filled. Otherwise only a Recommended button is filled, and a caller's
            // DefaultId alone never takes the coral fill.
            return message.AnswerIds.Count < 2
                ? null
                : message.ShownButtons.FirstOrDefault(b => b.Role == PopupRole.Recommended)?.Id;
        }

        /// <summary>A failure (Warning or Error) has a Copy button for support email (message-style.md).</summary>
        public static bool ShowsCopy(PopupKind kind)
            => kind == PopupKind.Warning || kind == PopupKind.Error;

        /// <summary>
        /// Which palette colour the dot in the corner uses: the kind's glyph colour, except a
        /// destructive question is amber like a warning. Its answer deletes, so it must not be decided
        /// in a fast blue colour (QA NP-1 in U-12).
        /// </summary>
        public static string DotColour(PopupMessage message)
            => message.Kind == PopupKind.Question && IsDestructive(message)
                ? "Warning"
                : DotColour(message.Kind);

        /// <summary>Which palette colour the dot in the corner uses, by kind (message-style.md).</summary>
        public static string DotColour(PopupKind kind)
        {
            switch (kind)
            {
                case PopupKind.Success: return "Good";
                case PopupKind.Warning: return "Warning";
                case PopupKind.Error: return "Bad";
                default: return "Primary";
            }
        }

        /// <summary>
        /// The text the Copy button puts on the clipboard: heading, text, and details, sent as they are.
        /// </summary>
        public static string CopyText(PopupMessage message)
        {
            // Blank parts are dropped, so no run of empty lines appears between the parts that
            // remain.
            IEnumerable<string> parts = new[] { message.Heading, message.Text, message.Details }
                .Where(p => !string.IsNullOrWhiteSpace(p));
            return string.Join(Environment.NewLine + Environment.NewLine, parts);
        }

        /// <summary>
        /// Plain problems with a message's wording, for the automated checks (message-style.md). Every
        /// sentence is checkable, so the editorial rules hold wherever a command builds one.
        /// </summary>
        public static IReadOnlyList<string> Problems(PopupMessage message)
        {
            var problems = new List<string>();

            if (string.IsNullOrWhiteSpace(message.Heading))
            {
                problems.Add("no heading");
            }
            else if (GenericHeadings.Any(g => string.Equals(g, message.Heading.Trim().TrimEnd('.'), StringComparison.OrdinalIgnoreCase)))
            {
                problems.Add("generic heading \"" + message.Heading + "\"");
            }

            // Null heading, text or details, or a null link note, would make IndexOf throw below.
            var texts = new List<string> { message.Heading, message.Text, message.Details };
            texts.AddRange(message.Links.Select(l => l.Text));
            texts.AddRange(message.Links.Select(l => l.Note));
            texts.AddRange(message.ShownButtons.Select(b => b.Label));

            if (texts.Any(t => t.IndexOf('—') >= 0))
            {
                problems.Add("em dash");
            }

            if (texts.Any(t => t.IndexOf('!') >= 0))
            {
                problems.Add("exclamation mark");
            }

            // Labels are compared without case; duplicate labels collapse, so one Yes and one yes
            // count as one.
            var labels = new HashSet<string>(message.ShownButtons.Select(b => b.Label), StringComparer.OrdinalIgnoreCase);
            if (labels.Count >= 2)
            {
                bool yesNo = labels.Contains("Yes") && labels.Contains("No");
                bool okCancel = labels.Contains("OK") && labels.Contains("Cancel");
                if (yesNo || okCancel)
                {
                    problems.Add("Yes/No or OK/Cancel buttons");
                }
            }

            if (message.ShownButtons.Count(b => b.Role == PopupRole.Recommended) > 1)
            {
                problems.Add("more than one recommended button");
            }

            return problems;
        }

        /// <summary>
        /// The headings message-style.md names as generic: a heading that says nothing about what to do.
        /// A caller naming one is caught here, not by whoever reads the box.
        /// </summary>
        public static readonly IReadOnlyList<string> GenericHeadings
            = new[] { "Please note", "Please confirm", "Something went wrong", "Error", "Warning", "Confirm" };
        /// <summary>
        /// WCAG contrast ratio of two colours given as hex strings (screenspec.md: 4.5:1 for text,
        /// 3:1 for non-text states). The message engine's states are checked with this pure function,
        /// so the rule holds without a device (the UI paints use the resource dictionary).
        /// </summary>
        public static double Contrast(string hexA, string hexB)
        {
            double a = Luminance(hexA);
            double b = Luminance(hexB);
            double lighter = Math.Max(a, b);
            double darker = Math.Min(a, b);
            // The 0.05 terms keep the ratio finite for black: black on white gives 1.05 / 0.05 =
            // 21.
            return (lighter + 0.05) / (darker + 0.05);
        }

        /// <summary>
        /// The close button's pair (screenspec.md): on the hover it shows when the cursor is over the
        /// title bar (never without a pointer), the bad colour behind white where the ratio allows it,
        /// else the theme's own hover pair.
        /// </summary>
        public static (string Fill, string Glyph) CloseHover(string bad, string hover, string text)
            => Contrast(bad, "#FFFFFF") >= 4.5 ? (bad, "#FFFFFF") : (hover, text);

        private static double Luminance(string hex)
        {
            // Expects #RRGGBB. Short or alpha forms misread the channels or throw, and a non-hex
            // digit throws FormatException.
            string h = hex.TrimStart('#');
            double Channel(int i)
            {
                double c = int.Parse(h.Substring(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255.0;
                // sRGB linearisation, as the WCAG relative luminance formula defines it.
                return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
            }

            // Green weighs most: pure green gives 0.7152, pure red 0.2126.
            return 0.2126 * Channel(0) + 0.7152 * Channel(2) + 0.0722 * Channel(4);
        }

        private static readonly string[] CancelWords
            = new[] { "Cancel", "Stop", "No", "Close", "OK", "NotNow" };
    }
}

/*
 * Tests of PopupRules, PopupPlacement and ListLayout, which make popup and list window decisions
 * as plain functions over a PopupMessage, pixel rectangles and widths, so they run without a
 * window. A PopupMessage is built up with Button, Link and Default, and the rules read its buttons
 * to choose the Escape and Enter targets, the highlighted button and the wording problems.
 * Placement works in device-independent units, turning pixels into them by the DPI.
 */
using ScheduleLink.Ui.Hosting;

namespace ScheduleLink.Tests.Ui;

/// <summary>The rules the popups and list windows are laid out by, checked without a window.</summary>
public class PopupAndLayoutRuleTests
{
    [Fact]
    public void ADestructiveQuestionNeverDefaultsToOrFillsTheDelete()
    {
        // Unlink is asked for as the default, but it is destructive.
        var message = new PopupMessage(PopupKind.Question, "Unlink 3 schedules?")
            .Button("Unlink", "Unlink", PopupRole.Destructive)
            .Button("Keep", "Keep them")
            .Default("Unlink");

        // Escape and Enter both go to Keep, and no button is filled, so the delete is never one
        // key away.
        Assert.Equal("Keep", PopupRules.CancelId(message));
        Assert.Equal("Keep", PopupRules.DefaultId(message));
        Assert.Null(PopupRules.CoralId(message));
        Assert.Equal("Warning", PopupRules.DotColour(message));
    }

    [Fact]
    public void EscapeTakesTheFirstCancelWordInItsOrder()
    {
        // The cancel words are tried in their own order, not in button order, so No wins though
        // Close comes first.
        var message = new PopupMessage(PopupKind.Warning, "The file is locked")
            .Button("Retry", "Try again")
            .Button("Close", "Close")
            .Button("No", "Skip it");

        Assert.Equal("No", PopupRules.CancelId(message));
        // With no default set, Enter goes to the first button.
        Assert.Equal("Retry", PopupRules.DefaultId(message));
    }

    [Fact]
    public void ARecommendedLinkTakesEnterAndTheWideBox()
    {
        var message = new PopupMessage(PopupKind.Information, "Doors.xlsx was moved")
            .Link("Find", "Find it", recommended: true)
            .Link("Skip", "Leave the link as it is");

        Assert.Equal("Find", PopupRules.DefaultId(message));
        // No button is a cancel word, so Escape falls back to the close id.
        Assert.Equal(PopupMessage.CloseId, PopupRules.CancelId(message));
        Assert.Null(PopupRules.CoralId(message));
        Assert.Equal(PopupRules.WideWidth, PopupRules.Width(message));
    }

    [Fact]
    public void WordingProblemsAreNamed()
    {
        // Each problem appears once, in the order the rules check them.
        var message = new PopupMessage(PopupKind.Error, "Error.", "It failed — badly!")
            .Button("Yes", "Yes", PopupRole.Recommended)
            .Button("No", "No", PopupRole.Recommended);

        Assert.Equal(
            new[] { "generic heading \"Error.\"", "em dash", "exclamation mark", "Yes/No or OK/Cancel buttons", "more than one recommended button" },
            PopupRules.Problems(message));
        // A plain success message with one OK button has no problems.
        Assert.Empty(PopupRules.Problems(PopupMessage.Ok(PopupKind.Success, "Linked 2 schedules")));
    }

    [Fact]
    public void TheCloseHoverKeepsReadableContrast()
    {
        // Black on white gives 21, the highest contrast ratio in WCAG.
        Assert.Equal(21, PopupRules.Contrast("#000000", "#FFFFFF"), 6);
        // The red hover keeps white text, which contrasts enough with it.
        Assert.Equal(("#C42B1C", "#FFFFFF"), PopupRules.CloseHover("#C42B1C", "#E5E5E5", "#1A1A1A"));
        // White on the pale red would be too faint, so the neutral hover pair is used instead.
        Assert.Equal(("#E5E5E5", "#1A1A1A"), PopupRules.CloseHover("#FF9999", "#E5E5E5", "#1A1A1A"));
    }

    [Fact]
    public void APopupIsCentredBelowTheTitleAndKeptOnScreen()
    {
        var screen = new PixelRect(0, 0, 1920, 1040);

        // At 96 DPI a 1200-wide owner centres a 460-wide popup at (1200 - 460) / 2 = 370, 72 below
        // the top.
        Assert.Equal((370d, 72d), PopupPlacement.TopCentre(new PixelRect(0, 0, 1200, 800), 96, screen, 460, 200));
        // 144 DPI: the same window in device pixels lands on the same units.
        Assert.Equal((370d, 72d), PopupPlacement.TopCentre(new PixelRect(0, 0, 1800, 1200), 144, new PixelRect(0, 0, 2880, 1560), 460, 200));
        // An owner near the right edge: the popup is pulled back inside the work area.
        Assert.Equal((1460d, 72d), PopupPlacement.TopCentre(new PixelRect(1700, 0, 2100, 600), 96, screen, 460, 200));
        // An unreadable DPI counts as 96.
        Assert.Equal((370d, 72d), PopupPlacement.TopCentre(new PixelRect(0, 0, 1200, 800), 0, screen, 460, 200));
    }

    [Fact]
    public void OpenPopupsStackAndOneOffTheBottomIsCentredInstead()
    {
        // Open popups as (top, bottom) pairs.
        var open = new[] { (208d, 300d), (100d, 200d) };

        // A top of 100 meets the popup at 100-200, then 208 meets the one at 208-300, so it lands
        // at 308, 8 below that bottom.
        Assert.Equal(308d, PopupPlacement.BelowOpen(100, 50, open, 1040));
        // At 308 a popup 50 high would end at 358, past the 350 limit, so null is returned and the
        // caller centres it.
        Assert.Null(PopupPlacement.BelowOpen(100, 50, open, 350));
        // At 400 it overlaps nothing and stays where asked.
        Assert.Equal(400d, PopupPlacement.BelowOpen(400, 50, open, 1040));
    }

    [Fact]
    public void ManageLinksSharesItsColumnsOutAndFeedsANarrowName()
    {
        // The three columns add up to the 626 given.
        Assert.Equal((190d, 262d, 174d), ListLayout.ManageLinksColumns(626));
        // The name falls short: status gives first, down to its own minimum.
        Assert.Equal((130d, 120d, 60d, 90d), ListLayout.ManageLinksFit(400));
        // At 250 the four widths still add up to exactly the width given.
        Assert.Equal((100d, 105d, 15d, 30d), ListLayout.ManageLinksFit(250));
    }

    [Fact]
    public void ListButtonsAndOpeningWidthFollowTheSelectionAndScreen()
    {
        // Arguments are the selected index and the count; at index 0 of 3 the first button is off
        // and the other two on, and an index of 3 is past the end, so all are off.
        Assert.Equal((false, true, true), ListLayout.MoveButtons(0, 3));
        Assert.Equal((false, false, false), ListLayout.MoveButtons(3, 3));
        // One 100-wide column on a 900 screen opens at 860, 40 short of the screen.
        Assert.Equal(860, ListLayout.OpeningWidth(new[] { 100.0 }, 900));
        // When the screen is too narrow the window opens at its minimum width.
        Assert.Equal(ListLayout.MinWindowWidth, ListLayout.OpeningWidth(ListLayout.ManageLinks, 500));
    }
}

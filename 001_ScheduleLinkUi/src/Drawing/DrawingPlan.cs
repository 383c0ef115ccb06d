using System;
using System.Collections.Generic;
using System.Linq;

namespace ScheduleLink.Ui.Drawing;

// ── Pure geometry planning (kept free of WPF types) ──────────────────────────
public sealed class DrawingPlan
{
    public DrawingPlan(string name, double width, double height, IReadOnlyList<PlannedText> texts,
        IReadOnlyList<PlannedLine> lines, int detectedTitleRows, IReadOnlyList<PlannedNoteBlock>? noteBlocks = null,
        IReadOnlyList<PlannedColumn>? columns = null, IReadOnlyList<string>? warnings = null, string? fontName = null)
    {
        FontName = fontName ?? string.Empty;
        Warnings = warnings ?? Array.Empty<string>();
        Columns = columns ?? Array.Empty<PlannedColumn>();
        NoteBlocks = noteBlocks ?? Array.Empty<PlannedNoteBlock>();
        Name = name; Width = width; Height = height; Texts = texts; Lines = lines; DetectedTitleRows = detectedTitleRows;
    }

    // Copy with a different name and warnings, keeping the rest.
    public DrawingPlan With(string name, IReadOnlyList<string> warnings) =>
        new(name, Width, Height, Texts, Lines, DetectedTitleRows, NoteBlocks, Columns, warnings, FontName);

    public string FontName { get; }
    public string Name { get; }
    public double Width { get; }
    public double Height { get; }
    public IReadOnlyList<PlannedText> Texts { get; }
    public IReadOnlyList<PlannedLine> Lines { get; }

    // The placed Notes block(s).
    public IReadOnlyList<PlannedNoteBlock> NoteBlocks { get; }

    /// <summary>
    /// Excludes texts that belong to note blocks, which are placed through NoteBlocks.
    /// </summary>
    public IEnumerable<PlannedText> SingleTexts => Texts.Where(t => !t.IsInNoteBlock);

    // Side-by-side columns (each a band of the plan's content), or empty for a single drawing.
    public IReadOnlyList<PlannedColumn> Columns { get; }
    public IReadOnlyList<string> Warnings { get; }
    public int DetectedTitleRows { get; }
    /// <summary>
    /// Note blocks and columns are ignored here, so a plan holding only them still counts as empty.
    /// </summary>
    public bool IsEmpty => Texts.Count == 0 && Lines.Count == 0;
}

// One drawing part from the auto-split: its grid cell and the review notes that apply specifically to this part.
public sealed class PlanPiece(int index, int count, DrawingPlan plan, int row = 0, int column = 0, IReadOnlyList<string>? notes = null)
{
    public int Row { get; } = row;
    public int Column { get; } = column;
    public int Index { get; } = index;
    public int Count { get; } = count;
    public DrawingPlan Plan { get; } = plan;
    public IReadOnlyList<string> Notes { get; } = notes ?? Array.Empty<string>();

    // Multi-part drawings get a " PART <i> OF <n>" title suffix; a single drawing is unchanged.
    public static string PartName(string name, int index, int count) =>
        count <= 1 ? name : $"{name} PART {index.ToString(System.Globalization.CultureInfo.InvariantCulture)} OF {count.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
}

// Pure geometry for the auto-split grid: each part's (dx, dy) offset. Rows stack by their tallest part; within a
// row, each part is shifted by the widths of the parts to its left, all separated by the parameterisable gap.
public static class SplitPlacement
{
    // Per-part (dx, dy) offsets, matching `pieces` order.
    public static IReadOnlyList<(double Dx, double Dy)> Offsets(IReadOnlyList<PlanPiece> pieces, double gapInches)
    {
        var offsets = new (double Dx, double Dy)[pieces.Count];
        var rowTop = new Dictionary<int, double>();
        var rowHeights = pieces.GroupBy(p => p.Row).ToDictionary(g => g.Key, g => g.Max(p => p.Plan.Height));
        double y = 0;
        // Rows get tops in ascending row number, not in piece order, so pieces may arrive in any
        // order. A skipped row number leaves no empty band. Example: row 0 heights 4 and 6, gap
        // 0.5, puts row 1 at 6.5.
        foreach (var r in rowHeights.Keys.OrderBy(r => r)) { rowTop[r] = y; y += rowHeights[r] + gapInches; }
        for (int i = 0; i < pieces.Count; i++)
        {
            var p = pieces[i];
            // Each part is shifted by the width plus gap of every part left of it in the same row.
            // Example: widths 10 and 8 with gap 0.5 put column 2 at dx 19. Two parts sharing a row
            // and column get the same offset.
            double dx = pieces.Where(q => q.Row == p.Row && q.Column < p.Column).Sum(q => q.Plan.Width + gapInches);
            offsets[i] = (dx, rowTop[p.Row]);
        }
        return offsets;
    }

    // Total stacked height across all rows (gaps included).
    public static double TotalHeight(IReadOnlyList<PlanPiece> pieces, double gapInches) =>
        Offsets(pieces, gapInches).Select((o, i) => o.Dy + pieces[i].Plan.Height).DefaultIfEmpty(0).Max();
}

public sealed class DrawingPlanException(string message) : Exception(message);

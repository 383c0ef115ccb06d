using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using ScheduleLink.Revit.Logic;
using ScheduleLink.Ui.Diagnostics;

namespace ScheduleLink.Revit.Drawing;

/// <summary>
/// Finding the line style a weight should draw with, and keeping Schedule Link's
/// own named sub-categories under Lines. An existing match is reused; the
/// subcategory is created in the project only when a weight has none. When it
/// cannot be created, the nearest existing style is used.
/// </summary>
public sealed class LineStyles(Document doc)
{
    /// <summary>
    /// Built-in styles that count as plain, in the order they are tried. Either can
    /// be absent from a project; Schedule Link's own styles below are the other
    /// route, and one is created when neither exists.
    /// </summary>
    private static readonly BuiltInCategory[] BuiltInStyles =
    [
        BuiltInCategory.OST_ThinLines,
        BuiltInCategory.OST_ProjectionLines,
    ];

    private readonly Document _doc = doc;
    private readonly Category _lines = Category.GetCategory(doc, BuiltInCategory.OST_Lines)
        ?? throw new InvalidOperationException("The model has no Lines category.");

    /// <summary>Why a style ended up what it did, for the folds that report it.</summary>
    public List<string> Problems { get; } = new();

    /// <summary>One graphics style per weight, resolved once per drawing.</summary>
    private readonly Dictionary<int, GraphicsStyle?> _cache = new();

    /// <summary>Styles already found or refused, so each one is looked for once.</summary>
    private readonly Dictionary<string, GraphicsStyle?> _named = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The style a line should draw with. A style named here comes first and is
    /// never created. When it is not in the model, the weight's own style is found
    /// or made, and the problem is noted.
    /// </summary>
    public (GraphicsStyle Style, int ShownWeight) Resolve(string styleName, int weight)
    {
        if (styleName.Length > 0)
        {
            // A missing named style is cached as null, so it is looked up and reported only once
            // per instance.
            if (!_named.TryGetValue(styleName, out var named))
            {
                named = FindNamed(styleName);
                _named[styleName] = named;
                if (named is null)
                    Problems.Add("Line style \"" + styleName + "\" is not in this model; the Schedule Link default line style was used.");
            }
            if (named is not null)
                return (named, weight);
        }
        // A weight of zero or less is drawn as weight 1. A shown weight of 0 tells the caller that
        // the style's own weight applies.
        return (For(weight > 0 ? weight : 1), 0);
    }

    /// <summary>
    /// A named style found among Lines' subcategories, or Lines itself. Nothing is
    /// created or changed.
    /// </summary>
    private GraphicsStyle? FindNamed(string name)
    {
        foreach (Category sub in _lines.SubCategories)
            if (string.Equals(sub.Name, name, StringComparison.OrdinalIgnoreCase))
                return sub.GetGraphicsStyle(GraphicsStyleType.Projection);
        return string.Equals(_lines.Name, name, StringComparison.OrdinalIgnoreCase)
            ? _lines.GetGraphicsStyle(GraphicsStyleType.Projection) : null;
    }

    /// <summary>
    /// The names worth choosing from: the project's styles, minus Schedule Link's
    /// own per-weight styles, sorted by name.
    /// </summary>
    public static IReadOnlyList<string> Names(Document doc)
    {
        var names = new List<string>();
        var lines = Category.GetCategory(doc, BuiltInCategory.OST_Lines);
        if (lines is null)
            return names;
        foreach (Category style in lines.SubCategories)
            if (!StyleNames.IsOwnLineStyle(style.Name))
                names.Add(style.Name);
        names.Sort(StringComparer.CurrentCultureIgnoreCase);
        return names;
    }

    /// <summary>
    /// The styles offered for an edited drawing: those the style rules allow, given
    /// whether each one draws a solid line. Sorted by name.
    /// </summary>
    public static IReadOnlyList<string> OfferedNames(Document doc)
    {
        var names = new List<string>();
        var lines = Category.GetCategory(doc, BuiltInCategory.OST_Lines);
        if (lines is null)
            return names;
        var solid = LinePatternElement.GetSolidPatternId();
        foreach (Category style in lines.SubCategories)
        {
            ElementId pattern;
            // A subcategory whose pattern cannot be read is left out of the list instead of
            // failing it.
            try { pattern = style.GetLinePatternId(GraphicsStyleType.Projection); }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { continue; }
            // A style with no pattern set draws solid, so it is treated the same as the solid
            // pattern.
            var solidLine = pattern == solid || pattern == ElementId.InvalidElementId;
            if (StyleNames.IsOfferedLineStyle(style.Name, solidLine))
                names.Add(style.Name);
        }
        names.Sort(StringComparer.CurrentCultureIgnoreCase);
        return names;
    }

    public GraphicsStyle For(int weight)
    {
        // The cache entry is never null, because For always stores a result from Nearest at the
        // latest, and Nearest falls back to Lines itself.
        if (_cache.TryGetValue(weight, out var cached))
            return cached!;

        // The order is reuse first, then create, then nearest, so a new subcategory is made only
        // when no match exists.
        var style = Find(weight) ?? Create(weight) ?? Nearest(weight);
        _cache[weight] = style;
        return style;
    }

    /// <summary>
    /// An existing plain black solid built-in style of this weight, or else
    /// Schedule Link's own style named for the weight.
    /// </summary>
    private GraphicsStyle? Find(int weight)
    {
        ElementId solid = LinePatternElement.GetSolidPatternId();

        foreach (var builtIn in BuiltInStyles)
        {
            Category? category = Category.GetCategory(_doc, builtIn);
            if (category is not null && IsPlain(category, weight, solid))
                return category.GetGraphicsStyle(GraphicsStyleType.Projection);
        }

        var name = StyleNames.LineStyle(weight);
        foreach (Category sub in _lines.SubCategories)
        {
            if (!string.Equals(sub.Name, name, StringComparison.OrdinalIgnoreCase))
                continue;
            return sub.GetGraphicsStyle(GraphicsStyleType.Projection);
        }

        return null;
    }

    private static bool IsPlain(Category style, int weight, ElementId solid)
    {
        var colour = style.LineColor;
        // A built-in style counts only when its weight, solid pattern and pure black colour all
        // match, so a recoloured or dashed built-in style is skipped.
        return style.GetLineWeight(GraphicsStyleType.Projection) == weight
            && style.GetLinePatternId(GraphicsStyleType.Projection) == solid
            && colour is not null && colour.IsValid && colour.Red == 0 && colour.Green == 0 && colour.Blue == 0;
    }

    /// <summary>
    /// A new named sub-category under Lines for this weight, black and solid.
    /// Skipped when Lines is checked out by someone else.
    /// </summary>
    private GraphicsStyle? Create(int weight)
    {
        if (_doc.IsWorkshared)
        {
            var status = CheckoutStatus.NotOwned;
            var owner = string.Empty;
            // If the checkout status cannot be read, it stays not-owned and creation is tried
            // anyway. The subtransaction below catches any refusal.
            try { status = WorksharingUtils.GetCheckoutStatus(_doc, _lines.Id, out owner); }
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ArgumentException or Autodesk.Revit.Exceptions.InvalidOperationException) { }
            if (status == CheckoutStatus.OwnedByOtherUser)
            {
                Problems.Add($"Line styles are checked out by {owner}; weight {weight} uses the nearest existing style.");
                return null;
            }
        }

        // A subtransaction lets a failed creation roll back alone. The caller must already have an
        // open transaction.
        using var tx = new SubTransaction(_doc);
        try
        {
            tx.Start();
            Category style = _doc.Settings.Categories.NewSubcategory(_lines, StyleNames.LineStyle(weight));
            style.SetLineWeight(weight, GraphicsStyleType.Projection);
            style.LineColor = new Color(0, 0, 0);
            style.SetLinePatternId(LinePatternElement.GetSolidPatternId(), GraphicsStyleType.Projection);
            tx.Commit();
            return style.GetGraphicsStyle(GraphicsStyleType.Projection);
        }
        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or Autodesk.Revit.Exceptions.ArgumentException or Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            if (tx.HasStarted() && !tx.HasEnded())
                tx.RollBack();
            Log.Error("Creating line style weight " + weight, ex);
            Problems.Add($"Line style for weight {weight} could not be created; the nearest existing style was used.");
            return null;
        }
    }

    /// <summary>
    /// The style closest in weight among the built-in styles and Schedule Link's
    /// own, or Lines itself when none has a weight.
    /// </summary>
    private GraphicsStyle? Nearest(int weight)
    {
        GraphicsStyle? best = null;
        int bestDistance = int.MaxValue;

        void consider(Category? c)
        {
            if (c is not { } cat)
                return;
            int? w = cat.GetLineWeight(GraphicsStyleType.Projection);
            if (w is null)
                return;
            int distance = Math.Abs(w.Value - weight);
            // With a strict less-than, the first candidate at a given distance wins. Built-in
            // styles are tried first and then lighter weights, so a tie goes to those.
            if (distance >= bestDistance)
                return;
            bestDistance = distance;
            best = cat.GetGraphicsStyle(GraphicsStyleType.Projection);
        }

        foreach (var builtIn in BuiltInStyles)
            consider(Category.GetCategory(_doc, builtIn));
        // Only Schedule Link's own styles for weights 1 to 16 are considered. A style whose weight
        // cannot be read is skipped.
        for (var w = 1; w <= 16; w++)
            foreach (Category sub in _lines.SubCategories)
                if (string.Equals(sub.Name, StyleNames.LineStyle(w), StringComparison.OrdinalIgnoreCase))
                    consider(sub);

        return best ?? _lines.GetGraphicsStyle(GraphicsStyleType.Projection);
    }
}

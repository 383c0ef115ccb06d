using System;

namespace ScheduleLink.AutoCad.Logic;

/// <summary>
/// Sorts sheet objects into the kinds Arrange keeps clear of and the kinds
/// it ignores.
/// </summary>
public static class ArrangeObstacles
{
    /// <summary>
    /// Objects on hidden layers and viewports are not kept clear.
    /// </summary>
    public static bool KeepClear(LayoutObjectKind kind, bool layerHidden)
        => !layerHidden && kind != LayoutObjectKind.Viewport;

    /// <summary>
    /// A short description of an object for messages.
    /// </summary>
    public static string Describe(LayoutObjectKind kind, string? blockName) => kind switch
    {
        LayoutObjectKind.Block when !string.IsNullOrWhiteSpace(blockName)
            => "block " + blockName!.Trim(),
        LayoutObjectKind.Block => "a block",
        LayoutObjectKind.Viewport => "a viewport",
        LayoutObjectKind.Text => "text on the layout",
        LayoutObjectKind.Line => "lines on the layout",
        _ => "something on the layout"
    };
}

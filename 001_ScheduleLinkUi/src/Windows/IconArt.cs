/*
 * Supplies icon artwork as fixed string tables: Parts takes an IconKind and a size flag and
 * returns a new array of entries, each a one-letter code, an integer and SVG path data joined by
 * '|'. The two variants of a kind usually share the base shape and the accent at the lower right,
 * and the small one drops finer interior lines or a row. The code stores no state and does no
 * parsing or drawing; callers get the raw strings. A kind with no case yields an empty array.
 */
namespace ScheduleLink.Ui.Windows;

/// <summary>
/// Every result is built from literals at call time, so each call returns a fresh array that a
/// caller may change without affecting later calls.
/// </summary>
internal static class IconArt
{
    /// <summary>
    /// An entry splits on '|' into three fields; the path field uses SVG path commands (M move, L
    /// line, H and V horizontal and vertical lines, A elliptical arc, Z close). Coordinates in
    /// these tables stay between 1 and about 31.6. Entry order is kept exactly as written, and a
    /// path often appears twice or three times in a row under different codes, so sorting or
    /// removing duplicates would change what callers receive.
    /// </summary>
    internal static string[] Parts(IconKind kind, bool small)
    {
        // Every case returns on both branches, so none reaches another; a new case must also
        // return on every path.
        switch (kind)
        {
            // The base is a rounded rectangle from (3,3) to (21,19) with corner radius 2, a b
            // rectangle over its top from y 3 to 8, an i|2 divider at y 8, and two i|1 lines at x
            // 11.5 and y 13.5 that split the body into cells.
            case IconKind.Link:
                // The k|5 and a|0 pair trace one capsule centred at (22,22) whose long sides run
                // at 45 degrees. Its ends are radius-4 half circles, so each tip lies 4·√2 ≈ 5.657
                // from the centre, which gives 27.657 and 16.343. The two k|0 entries are radius-1
                // capsules whose centres, like the big one's, lie on the line x + y = 44.
                if (!small) return new[]
                {
                    "p|0|M5 3 H19 A2 2 0 0 1 21 5 V17 A2 2 0 0 1 19 19 H5 A2 2 0 0 1 3 17 V5 A2 2 0 0 1 5 3 Z",
                    "b|0|M3 3 H21 V8 H3 Z",
                    "i|2|M5 3 H19 A2 2 0 0 1 21 5 V17 A2 2 0 0 1 19 19 H5 A2 2 0 0 1 3 17 V5 A2 2 0 0 1 5 3 Z",
                    "i|2|M3 8 L21 8",
                    "i|1|M11.5 9 L11.5 18",
                    "i|1|M4 13.5 L20 13.5",
                    "k|5|M22 27.657 L27.657 22 A4 4 0 0 0 22 16.343 L16.343 22 A4 4 0 0 0 22 27.657 Z",
                    "a|0|M22 27.657 L27.657 22 A4 4 0 0 0 22 16.343 L16.343 22 A4 4 0 0 0 22 27.657 Z",
                    "k|0|M19.172 26.243 L21.293 24.121 A1 1 0 0 0 19.879 22.707 L17.757 24.828 A1 1 0 0 0 19.172 26.243 Z",
                    "k|0|M24.121 21.293 L26.243 19.172 A1 1 0 0 0 24.828 17.757 L22.707 19.879 A1 1 0 0 0 24.121 21.293 Z",
                };
                // Small Link leaves out only the two i|1 cell lines; every other entry matches the
                // large variant.
                return new[]
                {
                    "p|0|M5 3 H19 A2 2 0 0 1 21 5 V17 A2 2 0 0 1 19 19 H5 A2 2 0 0 1 3 17 V5 A2 2 0 0 1 5 3 Z",
                    "b|0|M3 3 H21 V8 H3 Z",
                    "i|2|M5 3 H19 A2 2 0 0 1 21 5 V17 A2 2 0 0 1 19 19 H5 A2 2 0 0 1 3 17 V5 A2 2 0 0 1 5 3 Z",
                    "i|2|M3 8 L21 8",
                    "k|5|M22 27.657 L27.657 22 A4 4 0 0 0 22 16.343 L16.343 22 A4 4 0 0 0 22 27.657 Z",
                    "a|0|M22 27.657 L27.657 22 A4 4 0 0 0 22 16.343 L16.343 22 A4 4 0 0 0 22 27.657 Z",
                    "k|0|M19.172 26.243 L21.293 24.121 A1 1 0 0 0 19.879 22.707 L17.757 24.828 A1 1 0 0 0 19.172 26.243 Z",
                    "k|0|M24.121 21.293 L26.243 19.172 A1 1 0 0 0 24.828 17.757 L22.707 19.879 A1 1 0 0 0 24.121 21.293 Z",
                };

            // Two rounded rectangles overlap at an offset. The one spanning (9,3) to (25,15) is
            // listed first and the one spanning (3,9) to (21,23) second, each with its own b band.
            // The capsule entries from Link follow unchanged.
            case IconKind.LinkMultiple:
                if (!small) return new[]
                {
                    "p|0|M11 3 H23 A2 2 0 0 1 25 5 V13 A2 2 0 0 1 23 15 H11 A2 2 0 0 1 9 13 V5 A2 2 0 0 1 11 3 Z",
                    "b|0|M9 3 H25 V8 H9 Z",
                    "i|2|M11 3 H23 A2 2 0 0 1 25 5 V13 A2 2 0 0 1 23 15 H11 A2 2 0 0 1 9 13 V5 A2 2 0 0 1 11 3 Z",
                    "p|0|M5 9 H19 A2 2 0 0 1 21 11 V21 A2 2 0 0 1 19 23 H5 A2 2 0 0 1 3 21 V11 A2 2 0 0 1 5 9 Z",
                    "b|0|M3 9 H21 V14 H3 Z",
                    "i|2|M5 9 H19 A2 2 0 0 1 21 11 V21 A2 2 0 0 1 19 23 H5 A2 2 0 0 1 3 21 V11 A2 2 0 0 1 5 9 Z",
                    "i|2|M3 14 L21 14",
                    "i|1|M11.5 15 L11.5 22",
                    "i|1|M4 18.5 L20 18.5",
                    "k|5|M22 27.657 L27.657 22 A4 4 0 0 0 22 16.343 L16.343 22 A4 4 0 0 0 22 27.657 Z",
                    "a|0|M22 27.657 L27.657 22 A4 4 0 0 0 22 16.343 L16.343 22 A4 4 0 0 0 22 27.657 Z",
                    "k|0|M19.172 26.243 L21.293 24.121 A1 1 0 0 0 19.879 22.707 L17.757 24.828 A1 1 0 0 0 19.172 26.243 Z",
                    "k|0|M24.121 21.293 L26.243 19.172 A1 1 0 0 0 24.828 17.757 L22.707 19.879 A1 1 0 0 0 24.121 21.293 Z",
                };
                // Small LinkMultiple drops only the lower rectangle's two i|1 lines at x 11.5 and
                // y 18.5.
                return new[]
                {
                    "p|0|M11 3 H23 A2 2 0 0 1 25 5 V13 A2 2 0 0 1 23 15 H11 A2 2 0 0 1 9 13 V5 A2 2 0 0 1 11 3 Z",
                    "b|0|M9 3 H25 V8 H9 Z",
                    "i|2|M11 3 H23 A2 2 0 0 1 25 5 V13 A2 2 0 0 1 23 15 H11 A2 2 0 0 1 9 13 V5 A2 2 0 0 1 11 3 Z",
                    "p|0|M5 9 H19 A2 2 0 0 1 21 11 V21 A2 2 0 0 1 19 23 H5 A2 2 0 0 1 3 21 V11 A2 2 0 0 1 5 9 Z",
                    "b|0|M3 9 H21 V14 H3 Z",
                    "i|2|M5 9 H19 A2 2 0 0 1 21 11 V21 A2 2 0 0 1 19 23 H5 A2 2 0 0 1 3 21 V11 A2 2 0 0 1 5 9 Z",
                    "i|2|M3 14 L21 14",
                    "k|5|M22 27.657 L27.657 22 A4 4 0 0 0 22 16.343 L16.343 22 A4 4 0 0 0 22 27.657 Z",
                    "a|0|M22 27.657 L27.657 22 A4 4 0 0 0 22 16.343 L16.343 22 A4 4 0 0 0 22 27.657 Z",
                    "k|0|M19.172 26.243 L21.293 24.121 A1 1 0 0 0 19.879 22.707 L17.757 24.828 A1 1 0 0 0 19.172 26.243 Z",
                    "k|0|M24.121 21.293 L26.243 19.172 A1 1 0 0 0 24.828 17.757 L22.707 19.879 A1 1 0 0 0 24.121 21.293 Z",
                };

            // Reload keeps Link's rectangle and cells and swaps the capsule for an arc and a
            // triangle. The arc has radius 6 about (24,24): from its start (22.958,18.091), 1.042²
            // + 5.909² ≈ 36. With the large-arc and sweep flags both 1, it goes the long way round
            // to (18.091,22.958). This leaves a gap at the upper left, and the triangle
            // (14.091,22.158), (19.891,18.558), (19.891,25.758) sits beside the arc's end.
            case IconKind.Reload:
                if (!small) return new[]
                {
                    "p|0|M5 3 H19 A2 2 0 0 1 21 5 V17 A2 2 0 0 1 19 19 H5 A2 2 0 0 1 3 17 V5 A2 2 0 0 1 5 3 Z",
                    "b|0|M3 3 H21 V8 H3 Z",
                    "i|2|M5 3 H19 A2 2 0 0 1 21 5 V17 A2 2 0 0 1 19 19 H5 A2 2 0 0 1 3 17 V5 A2 2 0 0 1 5 3 Z",
                    "i|2|M3 8 L21 8",
                    "i|1|M11.5 9 L11.5 18",
                    "i|1|M4 13.5 L20 13.5",
                    "k|8|M22.958 18.091 A6 6 0 1 1 18.091 22.958",
                    "a|3|M22.958 18.091 A6 6 0 1 1 18.091 22.958",
                    "k|3|M14.091 22.158 L19.891 18.558 L19.891 25.758 Z",
                    "a|0|M14.091 22.158 L19.891 18.558 L19.891 25.758 Z",
                };
                // Small Reload drops only the two i|1 cell lines.
                return new[]
                {
                    "p|0|M5 3 H19 A2 2 0 0 1 21 5 V17 A2 2 0 0 1 19 19 H5 A2 2 0 0 1 3 17 V5 A2 2 0 0 1 5 3 Z",
                    "b|0|M3 3 H21 V8 H3 Z",
                    "i|2|M5 3 H19 A2 2 0 0 1 21 5 V17 A2 2 0 0 1 19 19 H5 A2 2 0 0 1 3 17 V5 A2 2 0 0 1 5 3 Z",
                    "i|2|M3 8 L21 8",
                    "k|8|M22.958 18.091 A6 6 0 1 1 18.091 22.958",
                    "a|3|M22.958 18.091 A6 6 0 1 1 18.091 22.958",
                    "k|3|M14.091 22.158 L19.891 18.558 L19.891 25.758 Z",
                    "a|0|M14.091 22.158 L19.891 18.558 L19.891 25.758 Z",
                };

            // ReloadAll uses two radius-5.5 arcs about (24,24) in place of Reload's single arc;
            // from (18.832,22.119), 5.168² + 1.881² ≈ 30.25 = 5.5². The second arc and triangle
            // are the first turned half a turn about (24,24), so matching coordinates always sum
            // to 48, for example 31.585 + 16.415 and 18.076 + 29.924.
            case IconKind.ReloadAll:
                // Unlike Reload, which lists each k entry just before its a twin, ReloadAll lists
                // both k arcs, then both a arcs, then the triangles in the same grouping.
                if (!small) return new[]
                {
                    "p|0|M11 3 H23 A2 2 0 0 1 25 5 V13 A2 2 0 0 1 23 15 H11 A2 2 0 0 1 9 13 V5 A2 2 0 0 1 11 3 Z",
                    "b|0|M9 3 H25 V8 H9 Z",
                    "i|2|M11 3 H23 A2 2 0 0 1 25 5 V13 A2 2 0 0 1 23 15 H11 A2 2 0 0 1 9 13 V5 A2 2 0 0 1 11 3 Z",
                    "p|0|M5 9 H19 A2 2 0 0 1 21 11 V21 A2 2 0 0 1 19 23 H5 A2 2 0 0 1 3 21 V11 A2 2 0 0 1 5 9 Z",
                    "b|0|M3 9 H21 V14 H3 Z",
                    "i|2|M5 9 H19 A2 2 0 0 1 21 11 V21 A2 2 0 0 1 19 23 H5 A2 2 0 0 1 3 21 V11 A2 2 0 0 1 5 9 Z",
                    "i|2|M3 14 L21 14",
                    "i|1|M11.5 15 L11.5 22",
                    "i|1|M4 18.5 L20 18.5",
                    "k|8|M18.832 22.119 A5.5 5.5 0 0 1 28.985 21.676",
                    "k|8|M29.168 25.881 A5.5 5.5 0 0 1 19.015 26.324",
                    "a|3|M18.832 22.119 A5.5 5.5 0 0 1 28.985 21.676",
                    "a|3|M29.168 25.881 A5.5 5.5 0 0 1 19.015 26.324",
                    "k|3|M31.585 18.076 L31.585 23.876 L26.385 21.276 Z",
                    "k|3|M16.415 29.924 L16.415 24.124 L21.615 26.724 Z",
                    "a|0|M31.585 18.076 L31.585 23.876 L26.385 21.276 Z",
                    "a|0|M16.415 29.924 L16.415 24.124 L21.615 26.724 Z",
                };
                // Small ReloadAll removes the lower rectangle's two i|1 lines and keeps both arcs
                // and both triangles.
                return new[]
                {
                    "p|0|M11 3 H23 A2 2 0 0 1 25 5 V13 A2 2 0 0 1 23 15 H11 A2 2 0 0 1 9 13 V5 A2 2 0 0 1 11 3 Z",
                    "b|0|M9 3 H25 V8 H9 Z",
                    "i|2|M11 3 H23 A2 2 0 0 1 25 5 V13 A2 2 0 0 1 23 15 H11 A2 2 0 0 1 9 13 V5 A2 2 0 0 1 11 3 Z",
                    "p|0|M5 9 H19 A2 2 0 0 1 21 11 V21 A2 2 0 0 1 19 23 H5 A2 2 0 0 1 3 21 V11 A2 2 0 0 1 5 9 Z",
                    "b|0|M3 9 H21 V14 H3 Z",
                    "i|2|M5 9 H19 A2 2 0 0 1 21 11 V21 A2 2 0 0 1 19 23 H5 A2 2 0 0 1 3 21 V11 A2 2 0 0 1 5 9 Z",
                    "i|2|M3 14 L21 14",
                    "k|8|M18.832 22.119 A5.5 5.5 0 0 1 28.985 21.676",
                    "k|8|M29.168 25.881 A5.5 5.5 0 0 1 19.015 26.324",
                    "a|3|M18.832 22.119 A5.5 5.5 0 0 1 28.985 21.676",
                    "a|3|M29.168 25.881 A5.5 5.5 0 0 1 19.015 26.324",
                    "k|3|M31.585 18.076 L31.585 23.876 L26.385 21.276 Z",
                    "k|3|M16.415 29.924 L16.415 24.124 L21.615 26.724 Z",
                    "a|0|M31.585 18.076 L31.585 23.876 L26.385 21.276 Z",
                    "a|0|M16.415 29.924 L16.415 24.124 L21.615 26.724 Z",
                };

            // There are three rows, each a radius-3 circle at x 5 (y 5, 12 and 19) beside a
            // rounded bar with an i|1 outline; the third bar ends at x 17.5 instead of 23.5. Each
            // circle is written as two half-circle arcs, from (2,y) to (8,y) and back, because an
            // SVG arc whose start and end points coincide draws nothing.
            case IconKind.ManageLinks:
                // The capsule here is moved by (1,1) to centre (23,23), so each of its coordinates
                // is one more than in Link.
                if (!small) return new[]
                {
                    "a|0|M2 5 A3 3 0 1 1 8 5 A3 3 0 1 1 2 5 Z",
                    "p|0|M12.5 2.5 H21.5 A2 2 0 0 1 23.5 4.5 V5.5 A2 2 0 0 1 21.5 7.5 H12.5 A2 2 0 0 1 10.5 5.5 V4.5 A2 2 0 0 1 12.5 2.5 Z",
                    "i|1|M12.5 2.5 H21.5 A2 2 0 0 1 23.5 4.5 V5.5 A2 2 0 0 1 21.5 7.5 H12.5 A2 2 0 0 1 10.5 5.5 V4.5 A2 2 0 0 1 12.5 2.5 Z",
                    "a|0|M2 12 A3 3 0 1 1 8 12 A3 3 0 1 1 2 12 Z",
                    "p|0|M12.5 9.5 H21.5 A2 2 0 0 1 23.5 11.5 V12.5 A2 2 0 0 1 21.5 14.5 H12.5 A2 2 0 0 1 10.5 12.5 V11.5 A2 2 0 0 1 12.5 9.5 Z",
                    "i|1|M12.5 9.5 H21.5 A2 2 0 0 1 23.5 11.5 V12.5 A2 2 0 0 1 21.5 14.5 H12.5 A2 2 0 0 1 10.5 12.5 V11.5 A2 2 0 0 1 12.5 9.5 Z",
                    "a|0|M2 19 A3 3 0 1 1 8 19 A3 3 0 1 1 2 19 Z",
                    "p|0|M12.5 16.5 H15.5 A2 2 0 0 1 17.5 18.5 V19.5 A2 2 0 0 1 15.5 21.5 H12.5 A2 2 0 0 1 10.5 19.5 V18.5 A2 2 0 0 1 12.5 16.5 Z",
                    "i|1|M12.5 16.5 H15.5 A2 2 0 0 1 17.5 18.5 V19.5 A2 2 0 0 1 15.5 21.5 H12.5 A2 2 0 0 1 10.5 19.5 V18.5 A2 2 0 0 1 12.5 16.5 Z",
                    "k|5|M23 28.657 L28.657 23 A4 4 0 0 0 23 17.343 L17.343 23 A4 4 0 0 0 23 28.657 Z",
                    "a|0|M23 28.657 L28.657 23 A4 4 0 0 0 23 17.343 L17.343 23 A4 4 0 0 0 23 28.657 Z",
                    "k|0|M20.172 27.243 L22.293 25.121 A1 1 0 0 0 20.879 23.707 L18.757 25.828 A1 1 0 0 0 20.172 27.243 Z",
                    "k|0|M25.121 22.293 L27.243 20.172 A1 1 0 0 0 25.828 18.757 L23.707 20.879 A1 1 0 0 0 25.121 22.293 Z",
                };
                // Small ManageLinks has two rows at y 5 and 13, with bars that use radius-1
                // corners and i|2 outlines. Its capsule returns to Link's centre of (22,22).
                return new[]
                {
                    "a|0|M2 5 A3 3 0 1 1 8 5 A3 3 0 1 1 2 5 Z",
                    "p|0|M12 3 H22 A1 1 0 0 1 23 4 V6 A1 1 0 0 1 22 7 H12 A1 1 0 0 1 11 6 V4 A1 1 0 0 1 12 3 Z",
                    "i|2|M12 3 H22 A1 1 0 0 1 23 4 V6 A1 1 0 0 1 22 7 H12 A1 1 0 0 1 11 6 V4 A1 1 0 0 1 12 3 Z",
                    "a|0|M2 13 A3 3 0 1 1 8 13 A3 3 0 1 1 2 13 Z",
                    "p|0|M12 11 H22 A1 1 0 0 1 23 12 V14 A1 1 0 0 1 22 15 H12 A1 1 0 0 1 11 14 V12 A1 1 0 0 1 12 11 Z",
                    "i|2|M12 11 H22 A1 1 0 0 1 23 12 V14 A1 1 0 0 1 22 15 H12 A1 1 0 0 1 11 14 V12 A1 1 0 0 1 12 11 Z",
                    "k|5|M22 27.657 L27.657 22 A4 4 0 0 0 22 16.343 L16.343 22 A4 4 0 0 0 22 27.657 Z",
                    "a|0|M22 27.657 L27.657 22 A4 4 0 0 0 22 16.343 L16.343 22 A4 4 0 0 0 22 27.657 Z",
                    "k|0|M19.172 26.243 L21.293 24.121 A1 1 0 0 0 19.879 22.707 L17.757 24.828 A1 1 0 0 0 19.172 26.243 Z",
                    "k|0|M24.121 21.293 L26.243 19.172 A1 1 0 0 0 24.828 17.757 L22.707 19.879 A1 1 0 0 0 24.121 21.293 Z",
                };

            // The page outline cuts its top-right corner from (13,3) to (19,9). That corner also
            // gets a b triangle and an i|2 fold line. Three 3×3 squares at y 11, 16 and 21 each
            // pair with an i|1 line through their middle at 12.5, 17.5 and 22.5, and the Link
            // capsule follows.
            case IconKind.WordNotes:
                if (!small) return new[]
                {
                    "p|0|M3 3 L13 3 L19 9 L19 27 L3 27 Z",
                    "b|0|M13 3 L19 9 L13 9 Z",
                    "i|2|M3 3 L13 3 L19 9 L19 27 L3 27 Z",
                    "i|2|M13 3 L13 9 L19 9",
                    "a|0|M6 11 H9 V14 H6 Z",
                    "i|1|M11 12.5 L16 12.5",
                    "a|0|M6 16 H9 V19 H6 Z",
                    "i|1|M11 17.5 L16 17.5",
                    "a|0|M6 21 H9 V24 H6 Z",
                    "i|1|M11 22.5 L16 22.5",
                    "k|5|M22 27.657 L27.657 22 A4 4 0 0 0 22 16.343 L16.343 22 A4 4 0 0 0 22 27.657 Z",
                    "a|0|M22 27.657 L27.657 22 A4 4 0 0 0 22 16.343 L16.343 22 A4 4 0 0 0 22 27.657 Z",
                    "k|0|M19.172 26.243 L21.293 24.121 A1 1 0 0 0 19.879 22.707 L17.757 24.828 A1 1 0 0 0 19.172 26.243 Z",
                    "k|0|M24.121 21.293 L26.243 19.172 A1 1 0 0 0 24.828 17.757 L22.707 19.879 A1 1 0 0 0 24.121 21.293 Z",
                };
                // Small WordNotes uses two 3×2 squares at y 13 and 19. Their i|2 lines run through
                // the middles at 14 and 20 and start at x 12 rather than 11.
                return new[]
                {
                    "p|0|M3 3 L13 3 L19 9 L19 27 L3 27 Z",
                    "b|0|M13 3 L19 9 L13 9 Z",
                    "i|2|M3 3 L13 3 L19 9 L19 27 L3 27 Z",
                    "i|2|M13 3 L13 9 L19 9",
                    "a|0|M6 13 H9 V15 H6 Z",
                    "i|2|M12 14 L16 14",
                    "a|0|M6 19 H9 V21 H6 Z",
                    "i|2|M12 20 L16 20",
                    "k|5|M22 27.657 L27.657 22 A4 4 0 0 0 22 16.343 L16.343 22 A4 4 0 0 0 22 27.657 Z",
                    "a|0|M22 27.657 L27.657 22 A4 4 0 0 0 22 16.343 L16.343 22 A4 4 0 0 0 22 27.657 Z",
                    "k|0|M19.172 26.243 L21.293 24.121 A1 1 0 0 0 19.879 22.707 L17.757 24.828 A1 1 0 0 0 19.172 26.243 Z",
                    "k|0|M24.121 21.293 L26.243 19.172 A1 1 0 0 0 24.828 17.757 L22.707 19.879 A1 1 0 0 0 24.121 21.293 Z",
                };
            // The frame is a rounded rectangle from (3,3) to (25,21) with no b band, holding an a
            // tile from (6,6) to (13,12) and two radius-0.5 boxes, each listed under b and then
            // i|1. The accent is a vertical line at x 24 from y 15 to 22 that ends on the triangle
            // (18,22), (30,22), (24,29), whose top edge meets the line's end.
            case IconKind.Arrange:
                if (!small) return new[]
                {
                    "p|0|M5 3 H23 A2 2 0 0 1 25 5 V19 A2 2 0 0 1 23 21 H5 A2 2 0 0 1 3 19 V5 A2 2 0 0 1 5 3 Z",
                    "i|2|M5 3 H23 A2 2 0 0 1 25 5 V19 A2 2 0 0 1 23 21 H5 A2 2 0 0 1 3 19 V5 A2 2 0 0 1 5 3 Z",
                    "a|0|M7 6 H12 A1 1 0 0 1 13 7 V11 A1 1 0 0 1 12 12 H7 A1 1 0 0 1 6 11 V7 A1 1 0 0 1 7 6 Z",
                    "b|0|M16 6.5 H21 A0.5 0.5 0 0 1 21.5 7 V9 A0.5 0.5 0 0 1 21 9.5 H16 A0.5 0.5 0 0 1 15.5 9 V7 A0.5 0.5 0 0 1 16 6.5 Z",
                    "i|1|M16 6.5 H21 A0.5 0.5 0 0 1 21.5 7 V9 A0.5 0.5 0 0 1 21 9.5 H16 A0.5 0.5 0 0 1 15.5 9 V7 A0.5 0.5 0 0 1 16 6.5 Z",
                    "b|0|M7 14.5 H12 A0.5 0.5 0 0 1 12.5 15 V17 A0.5 0.5 0 0 1 12 17.5 H7 A0.5 0.5 0 0 1 6.5 17 V15 A0.5 0.5 0 0 1 7 14.5 Z",
                    "i|1|M7 14.5 H12 A0.5 0.5 0 0 1 12.5 15 V17 A0.5 0.5 0 0 1 12 17.5 H7 A0.5 0.5 0 0 1 6.5 17 V15 A0.5 0.5 0 0 1 7 14.5 Z",
                    "k|8|M24 15 L24 22",
                    "a|4|M24 15 L24 22",
                    "k|3|M18 22 L30 22 L24 29 Z",
                    "a|0|M18 22 L30 22 L24 29 Z",
                };
                // Small Arrange drops the lower-left box from (6.5,14.5) to (12.5,17.5) and its
                // outline, keeping the accent.
                return new[]
                {
                    "p|0|M5 3 H23 A2 2 0 0 1 25 5 V19 A2 2 0 0 1 23 21 H5 A2 2 0 0 1 3 19 V5 A2 2 0 0 1 5 3 Z",
                    "i|2|M5 3 H23 A2 2 0 0 1 25 5 V19 A2 2 0 0 1 23 21 H5 A2 2 0 0 1 3 19 V5 A2 2 0 0 1 5 3 Z",
                    "a|0|M7 6 H12 A1 1 0 0 1 13 7 V11 A1 1 0 0 1 12 12 H7 A1 1 0 0 1 6 11 V7 A1 1 0 0 1 7 6 Z",
                    "b|0|M16 6.5 H21 A0.5 0.5 0 0 1 21.5 7 V9 A0.5 0.5 0 0 1 21 9.5 H16 A0.5 0.5 0 0 1 15.5 9 V7 A0.5 0.5 0 0 1 16 6.5 Z",
                    "i|1|M16 6.5 H21 A0.5 0.5 0 0 1 21.5 7 V9 A0.5 0.5 0 0 1 21 9.5 H16 A0.5 0.5 0 0 1 15.5 9 V7 A0.5 0.5 0 0 1 16 6.5 Z",
                    "k|8|M24 15 L24 22",
                    "a|4|M24 15 L24 22",
                    "k|3|M18 22 L30 22 L24 29 Z",
                    "a|0|M18 22 L30 22 L24 29 Z",
                };

            // QuickArrange has the same frame, tile and boxes as Arrange. Its accent is a
            // six-vertex zigzag polygon from (26,12) down to (20,31), listed under k and then a,
            // in place of the line and triangle.
            case IconKind.QuickArrange:
                if (!small) return new[]
                {
                    "p|0|M5 3 H23 A2 2 0 0 1 25 5 V19 A2 2 0 0 1 23 21 H5 A2 2 0 0 1 3 19 V5 A2 2 0 0 1 5 3 Z",
                    "i|2|M5 3 H23 A2 2 0 0 1 25 5 V19 A2 2 0 0 1 23 21 H5 A2 2 0 0 1 3 19 V5 A2 2 0 0 1 5 3 Z",
                    "a|0|M7 6 H12 A1 1 0 0 1 13 7 V11 A1 1 0 0 1 12 12 H7 A1 1 0 0 1 6 11 V7 A1 1 0 0 1 7 6 Z",
                    "b|0|M16 6.5 H21 A0.5 0.5 0 0 1 21.5 7 V9 A0.5 0.5 0 0 1 21 9.5 H16 A0.5 0.5 0 0 1 15.5 9 V7 A0.5 0.5 0 0 1 16 6.5 Z",
                    "i|1|M16 6.5 H21 A0.5 0.5 0 0 1 21.5 7 V9 A0.5 0.5 0 0 1 21 9.5 H16 A0.5 0.5 0 0 1 15.5 9 V7 A0.5 0.5 0 0 1 16 6.5 Z",
                    "b|0|M7 14.5 H12 A0.5 0.5 0 0 1 12.5 15 V17 A0.5 0.5 0 0 1 12 17.5 H7 A0.5 0.5 0 0 1 6.5 17 V15 A0.5 0.5 0 0 1 7 14.5 Z",
                    "i|1|M7 14.5 H12 A0.5 0.5 0 0 1 12.5 15 V17 A0.5 0.5 0 0 1 12 17.5 H7 A0.5 0.5 0 0 1 6.5 17 V15 A0.5 0.5 0 0 1 7 14.5 Z",
                    "k|3|M26 12 L18 23 L23 23 L20 31 L29 19 L24 19 Z",
                    "a|0|M26 12 L18 23 L23 23 L20 31 L29 19 L24 19 Z",
                };
                // Small QuickArrange drops the same lower-left box as small Arrange.
                return new[]
                {
                    "p|0|M5 3 H23 A2 2 0 0 1 25 5 V19 A2 2 0 0 1 23 21 H5 A2 2 0 0 1 3 19 V5 A2 2 0 0 1 5 3 Z",
                    "i|2|M5 3 H23 A2 2 0 0 1 25 5 V19 A2 2 0 0 1 23 21 H5 A2 2 0 0 1 3 19 V5 A2 2 0 0 1 5 3 Z",
                    "a|0|M7 6 H12 A1 1 0 0 1 13 7 V11 A1 1 0 0 1 12 12 H7 A1 1 0 0 1 6 11 V7 A1 1 0 0 1 7 6 Z",
                    "b|0|M16 6.5 H21 A0.5 0.5 0 0 1 21.5 7 V9 A0.5 0.5 0 0 1 21 9.5 H16 A0.5 0.5 0 0 1 15.5 9 V7 A0.5 0.5 0 0 1 16 6.5 Z",
                    "i|1|M16 6.5 H21 A0.5 0.5 0 0 1 21.5 7 V9 A0.5 0.5 0 0 1 21 9.5 H16 A0.5 0.5 0 0 1 15.5 9 V7 A0.5 0.5 0 0 1 16 6.5 Z",
                    "k|3|M26 12 L18 23 L23 23 L20 31 L29 19 L24 19 Z",
                    "a|0|M26 12 L18 23 L23 23 L20 31 L29 19 L24 19 Z",
                };

            // Link's rectangle and cells get an a rectangle from (12,9) to (20,13), which fills
            // the cell right of x 11.5 and above y 13.5. The quadrilateral (19,24), (23,28),
            // (31,20), (27,16) appears under k and again under a starting from (23,28), with the
            // same four corners. The triangle (19,24), (23,28), (17,30) shares the quadrilateral's
            // edge from (19,24) to (23,28) and is listed three times, under k, p and i.
            case IconKind.EditCell:
                if (!small) return new[]
                {
                    "p|0|M5 3 H19 A2 2 0 0 1 21 5 V17 A2 2 0 0 1 19 19 H5 A2 2 0 0 1 3 17 V5 A2 2 0 0 1 5 3 Z",
                    "b|0|M3 3 H21 V8 H3 Z",
                    "i|2|M5 3 H19 A2 2 0 0 1 21 5 V17 A2 2 0 0 1 19 19 H5 A2 2 0 0 1 3 17 V5 A2 2 0 0 1 5 3 Z",
                    "i|2|M3 8 L21 8",
                    "i|1|M11.5 9 L11.5 18",
                    "i|1|M4 13.5 L20 13.5",
                    "a|0|M12 9 H20 V13 H12 Z",
                    "k|4|M19 24 L23 28 L31 20 L27 16 Z",
                    "a|0|M23 28 L31 20 L27 16 L19 24 Z",
                    "k|3|M19 24 L23 28 L17 30 Z",
                    "p|0|M19 24 L23 28 L17 30 Z",
                    "i|1|M19 24 L23 28 L17 30 Z",
                };
                // With no cell lines in the small variant, the a rectangle reaches down to y 15
                // instead of 13.
                return new[]
                {
                    "p|0|M5 3 H19 A2 2 0 0 1 21 5 V17 A2 2 0 0 1 19 19 H5 A2 2 0 0 1 3 17 V5 A2 2 0 0 1 5 3 Z",
                    "b|0|M3 3 H21 V8 H3 Z",
                    "i|2|M5 3 H19 A2 2 0 0 1 21 5 V17 A2 2 0 0 1 19 19 H5 A2 2 0 0 1 3 17 V5 A2 2 0 0 1 5 3 Z",
                    "i|2|M3 8 L21 8",
                    "a|0|M12 9 H20 V15 H12 Z",
                    "k|4|M19 24 L23 28 L31 20 L27 16 Z",
                    "a|0|M23 28 L31 20 L27 16 L19 24 Z",
                    "k|3|M19 24 L23 28 L17 30 Z",
                    "p|0|M19 24 L23 28 L17 30 Z",
                    "i|1|M19 24 L23 28 L17 30 Z",
                };

            // EditNotes combines the large WordNotes page and three rows with EditCell's
            // quadrilateral and triangle in place of the capsule.
            case IconKind.EditNotes:
                if (!small) return new[]
                {
                    "p|0|M3 3 L13 3 L19 9 L19 27 L3 27 Z",
                    "b|0|M13 3 L19 9 L13 9 Z",
                    "i|2|M3 3 L13 3 L19 9 L19 27 L3 27 Z",
                    "i|2|M13 3 L13 9 L19 9",
                    "a|0|M6 11 H9 V14 H6 Z",
                    "i|1|M11 12.5 L16 12.5",
                    "a|0|M6 16 H9 V19 H6 Z",
                    "i|1|M11 17.5 L16 17.5",
                    "a|0|M6 21 H9 V24 H6 Z",
                    "i|1|M11 22.5 L16 22.5",
                    "k|4|M19 24 L23 28 L31 20 L27 16 Z",
                    "a|0|M23 28 L31 20 L27 16 L19 24 Z",
                    "k|3|M19 24 L23 28 L17 30 Z",
                    "p|0|M19 24 L23 28 L17 30 Z",
                    "i|1|M19 24 L23 28 L17 30 Z",
                };
                // Small EditNotes combines the two-row small WordNotes page with the same
                // quadrilateral and triangle entries as the large variant.
                return new[]
                {
                    "p|0|M3 3 L13 3 L19 9 L19 27 L3 27 Z",
                    "b|0|M13 3 L19 9 L13 9 Z",
                    "i|2|M3 3 L13 3 L19 9 L19 27 L3 27 Z",
                    "i|2|M13 3 L13 9 L19 9",
                    "a|0|M6 13 H9 V15 H6 Z",
                    "i|2|M12 14 L16 14",
                    "a|0|M6 19 H9 V21 H6 Z",
                    "i|2|M12 20 L16 20",
                    "k|4|M19 24 L23 28 L31 20 L27 16 Z",
                    "a|0|M23 28 L31 20 L27 16 L19 24 Z",
                    "k|3|M19 24 L23 28 L17 30 Z",
                    "p|0|M19 24 L23 28 L17 30 Z",
                    "i|1|M19 24 L23 28 L17 30 Z",
                };

            // A wider rectangle from (3,3) to (29,17) has its column split at x 10.5, and its i|1
            // row line runs only from x 11 to 28. A vertical line at x 18 runs from y 1 to 19,
            // past the rectangle's top and bottom edges. Below, a bar at y 25 ends in triangles
            // pointing outwards with tips at x 4 and 30; the k bar spans 9 to 25 and the a bar
            // spans 8 to 26.
            case IconKind.ColumnWidth:
                if (!small) return new[]
                {
                    "p|0|M5 3 H27 A2 2 0 0 1 29 5 V15 A2 2 0 0 1 27 17 H5 A2 2 0 0 1 3 15 V5 A2 2 0 0 1 5 3 Z",
                    "b|0|M3 3 H29 V8 H3 Z",
                    "i|2|M5 3 H27 A2 2 0 0 1 29 5 V15 A2 2 0 0 1 27 17 H5 A2 2 0 0 1 3 15 V5 A2 2 0 0 1 5 3 Z",
                    "i|2|M3 8 L29 8",
                    "i|1|M10.5 9 L10.5 16",
                    "i|1|M11 12.5 L28 12.5",
                    "k|8|M18 1 L18 19",
                    "a|4|M18 1 L18 19",
                    "k|6|M9 25 L25 25",
                    "k|3|M4 25 L12 19 L12 31 Z",
                    "k|3|M30 25 L22 19 L22 31 Z",
                    "a|2|M8 25 L26 25",
                    "a|0|M4 25 L12 19 L12 31 Z",
                    "a|0|M30 25 L22 19 L22 31 Z",
                };
                // Small ColumnWidth drops only the two i|1 cell lines; the divider, bar and
                // triangles are unchanged.
                return new[]
                {
                    "p|0|M5 3 H27 A2 2 0 0 1 29 5 V15 A2 2 0 0 1 27 17 H5 A2 2 0 0 1 3 15 V5 A2 2 0 0 1 5 3 Z",
                    "b|0|M3 3 H29 V8 H3 Z",
                    "i|2|M5 3 H27 A2 2 0 0 1 29 5 V15 A2 2 0 0 1 27 17 H5 A2 2 0 0 1 3 15 V5 A2 2 0 0 1 5 3 Z",
                    "i|2|M3 8 L29 8",
                    "k|8|M18 1 L18 19",
                    "a|4|M18 1 L18 19",
                    "k|6|M9 25 L25 25",
                    "k|3|M4 25 L12 19 L12 31 Z",
                    "k|3|M30 25 L22 19 L22 31 Z",
                    "a|2|M8 25 L26 25",
                    "a|0|M4 25 L12 19 L12 31 Z",
                    "a|0|M30 25 L22 19 L22 31 Z",
            };

            // Each handle is a radius-5 k circle with a radius-4 a circle on the same centre, at x
            // 11, 21 and 15 on the tracks at y 7, 17 and 27. Like the ManageLinks circles, each is
            // written as two half arcs.
            case IconKind.Settings:
                // Three slider tracks with round handles, the same at both sizes.
                return new[]
                {
                    "i|2|M3 7 L29 7",
                    "k|0|M6 7 A5 5 0 1 1 16 7 A5 5 0 1 1 6 7 Z",
                    "a|0|M7 7 A4 4 0 1 1 15 7 A4 4 0 1 1 7 7 Z",
                    "i|2|M3 17 L29 17",
                    "k|0|M16 17 A5 5 0 1 1 26 17 A5 5 0 1 1 16 17 Z",
                    "a|0|M17 17 A4 4 0 1 1 25 17 A4 4 0 1 1 17 17 Z",
                    "i|2|M3 27 L29 27",
                    "k|0|M10 27 A5 5 0 1 1 20 27 A5 5 0 1 1 10 27 Z",
                    "a|0|M11 27 A4 4 0 1 1 19 27 A4 4 0 1 1 11 27 Z",
                };
        }

        // This line is reached only for IconKind values with no case above, including any
        // undefined value cast to the enum. Callers then get an empty array rather than null, so a
        // loop over the result does nothing.
        return new string[0];
    }
}

/*
 * Declares the enumerations the worksheet model uses for a cell's value kind, its horizontal and
 * vertical alignment, its border weight and its underline style.
 */
using System;

namespace ScheduleLink.Core.Excel
{
    public enum CellValueKind { Empty, Number, Text, Boolean, Error, Date }
    public enum HorizontalAlignment { General, Left, Center, Right }
    public enum VerticalAlignment { Top, Center, Bottom }
    public enum BorderWeight { None, Hair, Thin, Medium, Double, Thick }
    public enum UnderlineStyle { None, Single, Double }
}

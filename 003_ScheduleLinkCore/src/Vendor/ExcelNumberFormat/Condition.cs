/*
 * Compares a number against a fixed threshold with one of six operators; a null or unrecognised
 * operator never matches, so Evaluate returns false.
 */
namespace ScheduleLink.Core.Vendor.ExcelNumberFormat;

internal class Condition
{
    public string? Operator { get; set; }

    public double Value { get; set; }

    public bool Evaluate(double lhs)
    {
        return Operator switch
        {
            "<" => lhs < Value,
            "<=" => lhs <= Value,
            ">" => lhs > Value,
            ">=" => lhs >= Value,
            "<>" => lhs != Value,
            "=" => lhs == Value,
            _ => false,
        };
    }
}

namespace ScheduleLink.Ui.Hosting;

/// <summary>
/// Makes the columns of the Manage Links window sortable.
///
/// Status sorts on the link's state rather than on the mark.
/// </summary>
public static class ManageLinksSort
{
    /// <summary>
    /// The property a column header sorts on, or <c>null</c> when it does not sort.
    /// </summary>
    public static string? PropertyFor(string header) => header switch
    {
        "Status" => "State",
        "Name" => "Name",
        "Schedule or notes" => "Name",
        "Source" => "FileName",
        "Type" => "Type",
        "File" => "FileName",
        "Sheet" => "Sheet",
        "Where" => "Placements",
        _ => null,
    };
}

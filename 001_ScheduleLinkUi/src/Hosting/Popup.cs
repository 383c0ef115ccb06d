namespace ScheduleLink.Ui.Hosting;

/// <summary>
/// A button in a message. Its Id is what a press answers with; its Label is what the user sees.
/// </summary>
public sealed class PopupButton
{
    public PopupButton(string id, string label, PopupRole role = PopupRole.Normal)
    {
        Id = id ?? throw new ArgumentNullException(nameof(id));
        // A null or empty label shows the id instead, so a button is never blank.
        Label = string.IsNullOrEmpty(label) ? id : label;
        Role = role;
    }

    public string Id { get; }
    public string Label { get; }
    public PopupRole Role { get; }
}

/// <summary>
/// A link in a message: text the user presses, with an optional note under it.
/// </summary>
public sealed class PopupLink
{
    public PopupLink(string id, string text, string? note = null, bool recommended = false)
    {
        Id = id ?? throw new ArgumentNullException(nameof(id));
        Text = text ?? string.Empty;
        Note = note ?? string.Empty;
        Recommended = recommended;
    }

    public bool Recommended { get; }
    public string Id { get; }
    public string Text { get; }

    /// <summary>Small print under <see cref="Text"/>.</summary>
    public string Note { get; }
}

/// <summary>
/// A message the host asks the surface to show: a kind, a heading, optional text and
/// details, links and buttons.
/// </summary>
public sealed class PopupMessage
{
    /// <summary>
    /// The OK and Close ids double as their labels in the fallback buttons.
    /// </summary>
    public const string OkId = "OK";
    public const string CloseId = "Close";

    public List<PopupLink> Links { get; } = new();

    public PopupMessage(PopupKind kind, string heading, string? text = null, string? details = null)
    {
        Kind = kind;
        Heading = heading ?? string.Empty;
        Text = text ?? string.Empty;
        Details = details ?? string.Empty;
    }

    public PopupKind Kind { get; }
    public string Heading { get; }
    public string Text { get; }
    public string Details { get; }

    public List<PopupButton> Buttons { get; } = new();

    /// <summary>
    /// Pressed by Return. Empty means Return does nothing.
    /// </summary>
    public string DefaultId { get; set; } = string.Empty;

    /// <summary>
    /// What Escape answers as. Empty means the question cannot be cancelled.
    /// </summary>
    public string CancelId { get; set; } = string.Empty;

    public PopupMessage Button(string id, string label, PopupRole role = PopupRole.Normal)
    {
        Buttons.Add(new PopupButton(id, label, role));
        return this;
    }

    public PopupMessage Link(string id, string text, string? note = null, bool recommended = false)
    {
        Links.Add(new PopupLink(id, text, note, recommended));
        return this;
    }

    /// <summary>
    /// Setting an id that is not among the shown buttons or links leaves Escape with an answer no
    /// button gives.
    /// </summary>
    public PopupMessage Cancel(string id)
    {
        CancelId = id;
        return this;
    }

    public PopupMessage Default(string id)
    {
        DefaultId = id;
        return this;
    }

    /// <summary>
    /// A message with only OK.
    /// </summary>
    public static PopupMessage Ok(PopupKind kind, string heading, string? text = null, string? details = null) =>
        new PopupMessage(kind, heading, text, details).Button(OkId, OkId);

    /// <summary>
    /// The buttons to put on the surface. A message with no explicit button still gets one, so this is never empty.
    /// </summary>
    public IReadOnlyList<PopupButton> ShownButtons =>
        Buttons.Count > 0 ? Buttons : Links.Count > 0
            ? new[] { new PopupButton(CancelId.Length > 0 ? CancelId : CloseId, CloseId) }
            : new[] { new PopupButton(OkId, OkId) };

    /// <summary>Every id a press in this message can answer with.</summary>
    public IReadOnlyList<string> AnswerIds => Links.Select(l => l.Id).Concat(ShownButtons.Select(b => b.Id)).ToList();
}

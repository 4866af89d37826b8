namespace BluePrinceNotes.UI;

/// <summary>
///     One row in the notes list.
/// </summary>
internal readonly struct ListRow(string title, string meta, bool deleting = false) {
    public readonly string Title = title;
    public readonly string Meta = meta;
    /// <summary>
    /// Defaults to false, so callers that omit it get an ordinary row.
    /// </summary>
    public readonly bool Deleting = deleting;
}

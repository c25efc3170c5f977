namespace ZalveRex.Api.Business;

/// Reads a bar's focus (drinks, food or both) from request text.
public static class BarFocusRules
{
    /// The focus named in the request text, or null when the text is not one of
    /// the defined values, or is not there at all.
    public static BarFocus? Parse(string? value) =>
        Enum.TryParse<BarFocus>(value?.Trim(), ignoreCase: true, out var f) && Enum.IsDefined(f)
            ? f : null;
}

namespace RalsaVex.Desktop.Services;

/// <summary>Short, single-line descriptions of an exception for messages, logs and telemetry.</summary>
public static class ExceptionDisplay
{
    public static string TypeName(Exception ex) => ex.GetType().Name;

    /// <summary>The message on one line, cut to <paramref name="maxLength"/> characters.</summary>
    public static string Detail(Exception ex, int maxLength)
    {
        var text = string.Join(" ", ex.Message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)).Trim();
        if (maxLength <= 0) return "";
        return text.Length <= maxLength ? text : text[..maxLength];
    }

    /// <summary>The message a person sees; falls back to the type name when there is no message.</summary>
    public static string ForUser(Exception ex)
    {
        var detail = Detail(ex, 500);
        return detail.Length > 0 ? detail : TypeName(ex);
    }
}

namespace PELNERIX.Hosting.Action.WebHook;

/// <summary>
/// A plain text message as an action's output, such as the reason a host failed an action.
/// </summary>
public class TextResult
{
    public string Text { get; set; }

    public static TextResult Create(string text) => new() { Text = text };
}

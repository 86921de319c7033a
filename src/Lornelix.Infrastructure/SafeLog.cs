namespace Lornelix.Infrastructure;

/// <summary>Diagnostic log without URLs, messages or credentials: time, event name and exception type only.</summary>
public sealed class SafeLog(string folder)
{
    /// <summary>
    /// Static, so appends from every instance in the process are serialized, whatever folder each
    /// was given.
    /// </summary>
    private static readonly object Gate = new();

    public void Write(string name, Exception? error = null)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(folder);
            // Writes only the exception's type name; its message and stack trace are never logged.
            File.AppendAllText(Path.Combine(folder, "diagnostic.log"), $"{DateTimeOffset.UtcNow:O} {name}{(error is null ? "" : " " + error.GetType().Name)}{Environment.NewLine}");
        }
    }
}

namespace OblaRo;

/// <summary>
/// Takes text one line at a time, such as a sync log.
/// </summary>
public interface ILineSink
{
    void AppendLine(string message);
}

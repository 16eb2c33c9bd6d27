namespace OblaRo.IO
{
    /// <summary>
    /// Serializer of the application's settings files.
    /// </summary>
    public interface ISettingsSerializer : ISerializer
    {
    }
}

namespace OblaRo.Reporting
{
    /// <summary>
    /// The named source of an object's diagnostic and error notices.
    /// </summary>
    public class COCSysEventTrigger
    {
        /// <summary>
        /// The name of the object that raises the notices.
        /// </summary>
        public string Name { get; set; } = string.Empty;
    }
}

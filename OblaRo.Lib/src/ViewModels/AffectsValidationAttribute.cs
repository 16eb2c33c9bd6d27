namespace OblaRo.ViewModels;

/// <summary>
/// Marks a property whose value takes part in the validation of another property, named here.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
public sealed class AffectsValidationAttribute : Attribute
{
    public AffectsValidationAttribute(string propertyName)
    {
        PropertyName = propertyName;
    }

    /// <summary>
    /// The property whose validation this property affects.
    /// </summary>
    public string PropertyName { get; }
}

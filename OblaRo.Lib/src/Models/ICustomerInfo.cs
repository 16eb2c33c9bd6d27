namespace OblaRo.Models;

/// <summary>
/// Product EULA-associated information
/// </summary>
public interface ICustomerInfo
{
    /// <summary>
    /// Name of customer's organization.
    /// </summary>
    string OrganizationCaption { get; }

    /// <summary>
    /// Name of customer's organization or reseller.
    /// </summary>
    string Organization { get; }

    /// <summary>
    /// Name of customer.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Email of customer.
    /// </summary>
    string Email { get; }

    /// <summary>
    /// Name the customer will use for associating their software and their business and for displaying various things.
    /// </summary>
    string DisplayName { get; }
}

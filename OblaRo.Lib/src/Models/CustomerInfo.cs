/*
 * A plain ICustomerInfo with no change tracking; the caption starts as
 * Customer.DefaultOrganizationCaption and the other strings start empty.
 */
namespace OblaRo.Models
{
    public class CustomerInfo : ICustomerInfo
    {
        public string OrganizationCaption { get; set; } = Customer.DefaultOrganizationCaption;

        public string Organization { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Email { get; set; } = string.Empty;

        public string DisplayName => this.GetDisplayName();
    }
}

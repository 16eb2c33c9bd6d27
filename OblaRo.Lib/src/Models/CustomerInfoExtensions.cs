/*
 * Picks a display label for any ICustomerInfo: the first of Name, Email and Organization that is
 * not null, empty or whitespace, returned untrimmed, or the literal "customer" if none qualifies.
 */
using System;

namespace OblaRo.Models
{
    public static class CustomerInfoExtensions 
    {
        public static string GetDisplayName(this ICustomerInfo info)
        {
            var name = info.Name;
            var organization = info.Organization;
            var email = info.Email;
            
            var hasName = !String.IsNullOrWhiteSpace(name);
            var hasOrg = !String.IsNullOrWhiteSpace(organization);
            var hasEmail = !String.IsNullOrWhiteSpace(email);

            // The order of these returns decides priority, not the order of the checks above: Name
            // "  ", Email null and Organization "Org A" give "Org A".
            if (hasName) return name;
            if (hasEmail) return email;
            if (hasOrg) return organization;

            return "customer";
        }
    }
}

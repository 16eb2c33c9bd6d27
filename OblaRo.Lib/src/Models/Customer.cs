/*
 * A customer record whose four string properties (organization caption, organization, name, email)
 * each follow the same setter pattern: Notifier.SetProperty decides whether the value changed, and
 * only then is the record marked dirty and a change raised. FillSerializableFields exposes those
 * four properties to the data layer through getter and setter lambdas. DisplayName is not stored;
 * it is derived on each read by the shared GetDisplayName extension.
 */
using OblaRo.Data;

namespace OblaRo.Models
{
    /// <summary>
    /// Defines information about a customer.
    /// </summary>
    public class Customer : Record<Customer>, ICustomerInfo
    {
        /// <summary>
        /// CustomerInfo uses this as its initial caption, while a new Customer's caption starts
        /// empty.
        /// </summary>
        public static readonly string DefaultOrganizationCaption = "Organization";


        /// <summary>
        /// The fields start as empty strings, not null, so a new Customer's DisplayName falls
        /// through to the fixed fallback.
        /// </summary>
        private string _organizationCaption = string.Empty;
        private string _organization = string.Empty;
        private string _name = string.Empty;
        private string _email = string.Empty;

        public Customer(IDataContext dataContext) : base(dataContext)
        {
        }
        
        /// <summary>
        /// Serializes this instance to <see cref="IDataFields" />.
        /// </summary>
        /// <param name="fields">The <see cref="IDataFields" />.</param>
        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            // The setter lambdas assign through the public properties, so values set through these
            // fields also mark the record dirty and raise change notifications; PrimaryKey is not
            // registered here.
            fields.ForType<Customer>()
                .Add(nameof(OrganizationCaption), r => r.OrganizationCaption, (r, v) => r.OrganizationCaption = v)
                .Add(nameof(Organization), r => r.Organization, (r, v) => r.Organization = v)
                .Add(nameof(Name), r => r.Name, (r, v) => r.Name = v)
                .Add(nameof(Email), r => r.Email, (r, v) => r.Email = v);
        }
        
        #region Public Properties

        /// <summary>
        /// Plain auto-property: setting it bypasses SetProperty, so it neither marks the record
        /// dirty nor raises a change notification.
        /// </summary>
        public override int PrimaryKey { get; set; }

        public string DisplayName => this.GetDisplayName();

        /// <summary>
        /// Gets or sets the display name for the organization.
        /// </summary>
        /// <value>
        /// The organization caption.
        /// </value>
        public string OrganizationCaption
        {
            get => _organizationCaption;
            set
            {
                string previousValue;
                // If SetProperty reports an unchanged value, the setter returns early, so SetDirty
                // and OnPropertyChanged run only on real changes.
                if (!Notifier.SetProperty(ref _organizationCaption, value, out previousValue))
                    return;

                SetDirty();
                OnPropertyChanged(nameof(OrganizationCaption));
            }
        }

        public string Organization
        {
            get => _organization;
            set
            {
                string previousValue;
                if (!Notifier.SetProperty(ref _organization, value, out previousValue))
                    return;

                SetDirty();
                OnPropertyChanged(nameof(Organization));
            }
        }

        public string Name
        {
            get => _name;
            set
            {
                string previousValue;
                if (!Notifier.SetProperty(ref _name, value, out previousValue))
                    return;

                SetDirty();
                OnPropertyChanged(nameof(Name));
            }
        }

        public string Email
        {
            get => _email;
            set
            {
                string previousValue;
                if (!Notifier.SetProperty(ref _email, value, out previousValue))
                    return;

                SetDirty();
                OnPropertyChanged(nameof(Email));
            }
        }

        #endregion
    }
}

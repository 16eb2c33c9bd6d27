/*
 * Holds objection report settings, a column list and a designation arrangement, on top of the
 * shared report type settings. Defaults pick a stacked arrangement and XLSX output, and copying
 * can target a whole ReportSettings or another instance directly.
 */
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.Reporting;

namespace OblaRo.Settings
{
    public class ObjectionReportSettings : ReportTypeSettings<ObjectionReportSettings>
    {
        public IReadOnlyArray<ObjectionReportColumn> Columns { get; set; } = ReadOnlyArray<ObjectionReportColumn>.Empty;

        private DesignationArrangement _designationArrangement;
        public DesignationArrangement DesignationArrangement
        {
            get => _designationArrangement;
            // Unlike Columns, this setter goes through Notifier.SetProperty.
            set => Notifier.SetProperty(ref _designationArrangement, value);
        }

        public override void SetDefaults()
        {
            base.SetDefaults();
            DesignationArrangement = DesignationArrangement.Stacked;
            FileType = FileType.Xlsx;
        }

        public override void CopyTo(ReportSettings destination, bool deepCopy = false)
        {
            // Forwards to the objection sub-settings held by the target report settings.
            CopyTo(destination.ObjectionReportSettings, deepCopy);
        }

        public override void CopyTo(ObjectionReportSettings? destination, bool deepCopy = false)
        {
            base.CopyTo(destination, deepCopy);
            // The base copy runs even for a null destination; only the fields below need a
            // non-null target.
            if (destination == null) return;
            // A shallow copy shares the same column array, while a deep copy gives the target
            // cloned columns.
            destination.Columns = deepCopy ? Columns.SelectClonesToReadOnly(true) : Columns;
            destination.DesignationArrangement = DesignationArrangement;
        }
    }
}

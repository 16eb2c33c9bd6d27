/*
 * Bundles the AppUpdate chosen for install with the target install path, the shell commands to run
 * before and after installing, and the version being replaced. All five properties round-trip as
 * named fields.
 */
using OblaRo.Collections;
using OblaRo.Data;

namespace OblaRo.Models;

public class AppUpdateConfig : SerializableObject<AppUpdateConfig>
{
    #region Constructors

    public AppUpdateConfig() : base(DataObjectType.Unknown)
    {
    }

    #endregion Constructors

    #region Methods

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);
        // Add<AppUpdate> makes the first field's type the nested AppUpdate object. The remaining
        // four fields infer string from their getters.
        fields.ForType<AppUpdateConfig>()
            .Add<AppUpdate>(nameof(Update), r => r.Update, (r, v) => r.Update = v)
            .Add(nameof(InstallPath), r => r.InstallPath, (r, v) => r.InstallPath = v)
            .Add(nameof(PreInstallCommand), r => r.PreInstallCommand, (r, v) => r.PreInstallCommand = v)
            .Add(nameof(PostInstallCommand), r => r.PostInstallCommand, (r, v) => r.PostInstallCommand = v)
            .Add(nameof(OriginalVersion), r => r.OriginalVersion, (r, v) => r.OriginalVersion = v);
     }

    #endregion Methods

    #region Properties

    public AppUpdate Update { get; set; }
    public string InstallPath { get; set; }
    public string PreInstallCommand { get; set; }
    public string PostInstallCommand { get; set; }
    public string OriginalVersion { get; set; }

    #endregion Properties
}

namespace OblaRo.Drawing;

/// <summary>
/// The outcome of the last render of a drawing, as reported by the renderer that drew it.
/// </summary>
public enum RenderState
{
    /// <summary>Not rendered yet.</summary>
    None,

    /// <summary>Rendered.</summary>
    Rendered,

    /// <summary>Rendered at full quality.</summary>
    Optimal,

    /// <summary>Not drawn because it is hidden.</summary>
    Hidden,

    /// <summary>The render failed, for example because its media failed.</summary>
    Failed
}

namespace OblaRo.Drawing;

/// <summary>
/// When a drawn part answers hit tests.
/// </summary>
public enum HitCondition
{
    /// <summary>Never hit.</summary>
    None = 0,

    Nothing = None,

    /// <summary>Hit where it is drawn.</summary>
    Any = 1,

    Anything = Any,

    /// <summary>Hit where it is drawn, also where it is hidden or transparent.</summary>
    IncludeHidden = 2,

    Strong = IncludeHidden,
}

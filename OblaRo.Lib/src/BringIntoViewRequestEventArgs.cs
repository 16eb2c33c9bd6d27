namespace OblaRo;

/// <summary>
/// Provides data for a <see cref="Control.BringIntoViewRequest"/> event raised to notify that the <b>OblaRo</b>
/// framework requests that <i>some</i> item be brought into view within a <see cref="Control"/>, using the default
/// behaviors and settings.
/// </summary>
/// <typeparam name="TItem">The (strong) type of the item to be brought into view.</typeparam>
public class BringIntoViewRequestEventArgs<TItem> : BringIntoViewRequestEventArgs
    where TItem : class
{
    /// <summary>
    /// Initializes a new instance of the <see cref="BringIntoViewRequestEventArgs{TItem}"/> class with default values
    /// and the specified <paramref name="item"/>.
    /// </summary>
    public BringIntoViewRequestEventArgs(TItem item, bool bringToTop = false)
        : base(item, bringToTop)
    {
    }

    /// <summary>
    /// Gets the item to be brought into view.
    /// </summary>
    public new TItem Item => (TItem)base.Item;
}

/// <summary>
/// Provides data for a <see cref="Control.BringIntoViewRequest"/> event raised to notify that the <b>OblaRo</b>
/// framework requests that <i>some</i> item be brought into view within a <see cref="Control"/>, using the default
/// behaviors and settings.
/// </summary>
public class BringIntoViewRequestEventArgs : ItemEventArgs
{
    /// <summary>
    /// Initializes a new instance of the <see cref="BringIntoViewRequestEventArgs"/> class with default values, and the
    /// specified <paramref name="item"/>.
    /// </summary>
    public BringIntoViewRequestEventArgs(object item, bool bringToTop = false)
        : base(item) =>
        BringToTop = bringToTop;

    /// <summary>
    /// Gets or sets a value indicating whether (<see langword="true"/>), or not (<see langword="false"/>, the default),
    /// the event was handled.
    /// </summary>
    public bool IsHandled { get; set; }

    /// <summary>
    /// Gets a value indicating whether (<see langword="true"/>), or not (<see langword="false"/>, the default),
    /// <see cref="Item"/> should be brought into view at the top of the control.
    /// </summary>
    public bool BringToTop { get; }
}

using System;
using OblaRo.Utils;
using OblaRo.ViewModels;

namespace OblaRo.Controls;

/// <summary>
/// Keeps a canvas view model's content rendered while an asynchronous operation on it runs (a
/// placement that waits for the user): a reference on the content's renderer is held from the
/// start of the scope until it is disposed. A renderer that nobody holds is not set up for it.
/// </summary>
public sealed class AsyncLifetime : ResourceHoldingScope
{
    public AsyncLifetime(ICanvasViewModel viewModel) : this(HoldRenderer(viewModel))
    {
    }

    private AsyncLifetime(IDisposable? heldRenderer) : base(() => heldRenderer?.Dispose())
    {
    }

    private static IDisposable? HoldRenderer(ICanvasViewModel viewModel)
    {
        IDisposable? held = null;
        viewModel.Content?.Renderer.TryHoldReferenceIfAny(out held);
        return held;
    }
}

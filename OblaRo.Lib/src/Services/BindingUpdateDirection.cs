/*
 * Which way a binding copies values; None is 0, and Both is 3.
 */
namespace OblaRo.Services;

public enum BindingUpdateDirection
{
    None,
    UpdateViewModelFromView,
    UpdateViewFromViewModel,
    Both,
}

/*
 * Contract for a selectable presentation display window targeting an IDisplay. It raises events
 * around selection and target display changes, and exposes a key hook service.
 */
using System;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Graphics;
using OblaRo.Services;
using MvvmCross;
using MvvmCross.ViewModels;

namespace OblaRo.ViewModels.Presentation
{
    public interface IPresentationDisplayViewModelBase : IPresentationViewModel, IWindowViewModel, ISelectable
    {
        event EventHandler<ValueChangeEventArgs<bool>> SelectedChanging;
        event EventHandler SelectedChanged;
        event EventHandler TargetDisplayChanged;
        IKeyHookService KeyHookService { get; }
        bool IsPresenting { get; }
        IDisplay TargetDisplay { get; set; }
    }
}

/*
 * Three drag-and-drop events that share one argument type, with property change notification
 * inherited.
 */
using OblaRo.Collections;
using System;
using System.ComponentModel;

namespace OblaRo.Services
{
    public interface IDragDropListener : INotify, INotifyPropertyChanged
    {
        event EventHandler<DragDropEventArgs> DragOver;
        event EventHandler<DragDropEventArgs> Dropping;
        event EventHandler<DragDropEventArgs> Dropped;
    }
}

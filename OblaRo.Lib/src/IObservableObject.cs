/*
 * Joins change notification with equivalence comparison in one interface.
 */
using System.ComponentModel;

namespace OblaRo;

public interface IObservableObject : INotify, IEquivalence, INotifyPropertyChanged
{
}

/*
 * Contract for one database tool view model whose visibility can be set.
 */
using System.Net.Http;
using MvvmCross;
using MvvmCross.ViewModels;
using OblaRo.Services;

namespace OblaRo.ViewModels.Diagnostics;

public interface IDatabaseToolViewModel : IViewModel {
    bool IsVisible { get; set; }
}

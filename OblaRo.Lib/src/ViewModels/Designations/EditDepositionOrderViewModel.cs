/*
 * A dialog view model for ordering depositions. AddDepositions wraps each deposition in an item
 * view model and selects the first one. Sorting by id, deponent or date, or moving the selection
 * one place up or down, reorders Depositions in place. The interface's Depositions property reads
 * the models back in the current order. Every change to the order or the selection re-raises
 * CanMoveSelectedUp and CanMoveSelectedDown, since both are computed from the selected item's
 * index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.ViewModels.Designations
{
  [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IEditDepositionOrderViewModel))]
  public class EditDepositionOrderViewModel : CaseScopedDialogViewModel, IEditDepositionOrderViewModel
  {
    public ObservableList<IItemViewModel<Deposition>> Depositions { get; } = new ObservableList<IItemViewModel<Deposition>>();

    public EditDepositionOrderViewModel(ICaseContext caseContext, IViewModelContext viewModelContext) : base(caseContext, viewModelContext)
    {
      DisplayName = "Sort Transcripts";
      YesOkCaption = "OK";
      Caption = string.Empty;

      this.SetViewSynchronizationEnabled(Depositions, true);
    }

    /// <summary>
    /// Items are appended after any already present, and the selection resets to the first item, or
    /// null if the list is empty.
    /// </summary>
    public void AddDepositions(IReadOnlyList<Deposition> depos)
    {
      foreach (var depo in depos)
      {
        var item = ViewModelContext.CreateItem(depo);
        Depositions.Add(item);
      }

      SelectedDeposition = Depositions.FirstOrDefault();
    }

    public void SortById()
    {
      // Sorting can move the selected item to a new index, so both move flags are re-raised.
      Depositions.Sort(SortByIdDelegate);
      OnPropertyChanged(nameof(CanMoveSelectedUp));
      OnPropertyChanged(nameof(CanMoveSelectedDown));
    }

    public void SortByDeponentName()
    {
      Depositions.Sort(SortByNameDelegate);
      OnPropertyChanged(nameof(CanMoveSelectedUp));
      OnPropertyChanged(nameof(CanMoveSelectedDown));
    }

    public void SortByDate()
    {
      Depositions.Sort(SortByDateDelegate);
      OnPropertyChanged(nameof(CanMoveSelectedUp));
      OnPropertyChanged(nameof(CanMoveSelectedDown));
    }

    private static int SortByIdDelegate(IItemViewModel<Deposition> x, IItemViewModel<Deposition> y)
    {
      return IdComparer.Default.Compare(x.Item.Id, y.Item.Id);
    }

    private static int SortByNameDelegate(IItemViewModel<Deposition> x, IItemViewModel<Deposition> y)
    {
      // Comparer<string>.Default compares culture-sensitively and sorts a null deponent before any
      // name.
      return Comparer<string>.Default.Compare(x.Item.Transcript.Deponent, y.Item.Transcript.Deponent);
    }

    private static int SortByDateDelegate(IItemViewModel<Deposition> x, IItemViewModel<Deposition> y)
    {
      // Comparer<DateTime?>.Default sorts depositions without a date before any dated one.
      return Comparer<DateTime?>.Default.Compare(x.Item.Transcript.Date, y.Item.Transcript.Date);
    }

    public void MoveSelectedUp()
    {
      var selected = SelectedDeposition;

      if (selected == null)
      {
        return;
      }

      var index = Depositions.IndexOf(selected);

      // The first item cannot move up; otherwise it shifts one place toward the start.
      if (index > 0)
      {
        Depositions.ShiftItems(ReadOnlyArray.AsReadOnlyArrayOf(index), -1);
        OnPropertyChanged(nameof(CanMoveSelectedUp));
        OnPropertyChanged(nameof(CanMoveSelectedDown));
      }
    }

    public void MoveSelectedDown()
    {
      var selected = SelectedDeposition;

      if (selected == null)
      {
        return;
      }

      var index = Depositions.IndexOf(selected);

      // The last item cannot move down; otherwise it shifts one place toward the end.
      if (index < Depositions.Count - 1)
      {
        Depositions.ShiftItems(ReadOnlyArray.AsReadOnlyArrayOf(index), 1);
        OnPropertyChanged(nameof(CanMoveSelectedUp));
        OnPropertyChanged(nameof(CanMoveSelectedDown));
      }
    }

    /// <summary>
    /// Unwraps the item view models, so callers get the depositions in the order shown in the
    /// dialog.
    /// </summary>
    IReadOnlyList<Deposition> IEditDepositionOrderViewModel.Depositions { get => Depositions.ReadOnly.ToItems(); }

    private IItemViewModel<Deposition> _selectedDeposition;
    public IItemViewModel<Deposition> SelectedDeposition
    {
      get => _selectedDeposition;
      set
      {
        // The move flags are re-raised only when SetProperty reports that the selection actually
        // changed.
        if (Notifier.SetProperty(ref _selectedDeposition, value, nameof(SelectedDeposition)))
        {
          OnPropertyChanged(nameof(CanMoveSelectedUp));
          OnPropertyChanged(nameof(CanMoveSelectedDown));
        }
      }
    }

    /// <summary>
    /// True only when an item is selected and it is not at index 0.
    /// </summary>
    public bool CanMoveSelectedUp
    {
      get
      {
        var selected = SelectedDeposition;

        if(selected == null)
        {
          return false;
        }

        var index = Depositions.IndexOf(selected);

        if (index > 0)
        {
          return true;
        }

        return false;
      }
    }

    /// <summary>
    /// True when the selected item's index is below the last index.
    /// </summary>
    public bool CanMoveSelectedDown
    {
      get
      {
        var selected = SelectedDeposition;

        if (selected == null)
        {
          return false;
        }

        var index = Depositions.IndexOf(selected);
        var maxIndex = Depositions.Count - 1;

        if (index < maxIndex)
        {
          return true;
        }

        return false;
      }
    }

    public string Caption { get; set; }
  }
}

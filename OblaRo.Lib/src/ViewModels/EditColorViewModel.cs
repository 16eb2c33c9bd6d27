/*
 * Backs a color picker dialog whose AllColors list holds 40 leading colors followed by the user's
 * custom colors. When the view appears, the entries after the first 40 are wrapped in factory-made
 * color models in CustomColors. The user edits that list by adding the picked color, removing
 * selected entries, or dragging colors in to copy or reorder them. A Yes result flattens the list
 * back behind the first 40 colors. SelectedColorModel holds the picked color and is used as the
 * drag source when a drag carries no color model.
 */
using OblaRo.Extensions;
using OblaRo.Collections;
using OblaRo.Drawing;
namespace OblaRo.ViewModels;

/// <summary>
/// This view model represents the VM that backs the display of a user-editable color picker dialog.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, new[] { typeof(IEditColorViewModel) })]
public class EditColorViewModel : DialogViewModelBase, IEditColorViewModel
{
    #region private members

    // Creates a fresh color model for each entry, so every add, copy and reorder builds a new
    // instance instead of moving the dragged one.
    private readonly Func<IColorViewModel> _colorModelFactory;

    #endregion

    #region public properties

    // ObservableList properties
    public ObservableList<IColorViewModel> CustomColors { get; } = [];
    // The view fills this with the user's selection among CustomColors, and its count drives
    // HasSelectedCustomColors while the view is shown.
    public ObservableList<IColorViewModel> SelectedCustomColors { get; } = [];
    public ObservableList<Color> AllColors { get; } = [];

    #endregion

    #region constructor

    public EditColorViewModel(Func<IColorViewModel> colorModelFactory, IViewModelContext viewModelContext) : base(viewModelContext)
    {
        _colorModelFactory = colorModelFactory;
        DisplayName = "Colors";
        SelectedColorModel = _colorModelFactory();
        IsDropAllowed = true;

        this.SetViewSynchronizationEnabled(AllColors, true);
        this.SetViewSynchronizationEnabled(CustomColors, true);
        this.SetViewSynchronizationEnabled(SelectedCustomColors, true);

        SelectedCustomColors.SynchronizeNotificationsPermanently();
    }

    #endregion

    #region public methods

    public void AddSelectedToCustomColors()
    {
        Color? selectedColor = SelectedColor;

        if (selectedColor == null)
        {
            return;
        }

        IColorViewModel colorModel = _colorModelFactory();
        colorModel.Item = Boxed.Box(selectedColor.Value);
        CustomColors.Add(colorModel);
    }

    public void RemoveSelectedCustomColors()
    {
        IReadOnlyArray<IColorViewModel> selectedColors = SelectedCustomColors.ReadOnly;
        CustomColors.RemoveRange(selectedColors);
    }

    #endregion

    #region protected/private

    protected override async Task<bool> ValidateYesResult()
    {
        // Rebuilds AllColors as its first 40 entries plus each custom color that has a value, in
        // list order. For example, 48 entries and five custom models, one of them empty, become 44
        // entries.
        IReadOnlyArray<Color> colors = AllColors
                                        .Take(40)
                                        .Concat(CustomColors.Select(c => c.Item?.Value).WhereHasValue())
                                        .ToReadOnly();

        AllColors.SetItems(colors);

        return await base.ValidateYesResult();
    }

    protected override void OnViewAppeared()
    {
        base.OnViewAppeared();

        // Everything after the first 40 entries counts as a custom color, so with 40 or fewer
        // entries CustomColors starts empty.
        IReadOnlyArray<Color?> customColors = AllColors
                                                .Skip(40)
                                                .ToReadOnly<Color?>();

        CustomColors.SetItems(customColors.SelectToReadOnly(c =>
        {
            IColorViewModel colorModel = _colorModelFactory();
            colorModel.Item = c.HasValue ? Boxed.Box(c.Value) : null;
            colorModel.Collection = CustomColors;
            return colorModel;
        }));

        // Subscribed here and removed in OnViewDisappeared, so the handler is attached only while
        // the view is shown and is not added twice when the view appears again.
        SelectedCustomColors.ItemsChanged += SelectedCustomColors_ItemsChanged;
    }

    protected override void OnViewDisappeared()
    {
        base.OnViewDisappeared();
        SelectedCustomColors.ItemsChanged -= SelectedCustomColors_ItemsChanged;
    }

    protected override void OnDragOver(DragDropEventArgs e)
    {
        base.OnDragOver(e);

        IColorViewModel? draggedColor = e.DragDrop.Dragging.OfType<IColorViewModel>().FirstOrDefault();
        // This is computed before the fallback to SelectedColorModel below, so only a dragged
        // model already in CustomColors counts as a reorder.
        bool isDraggingCustomColor = draggedColor is not null && CustomColors.Contains(draggedColor);

        // case 1: Drag-drop operation onto one of the colors in the "CustomColors" colors
        if (TryGetDragDropInfo(e.DragDrop, out IColorViewModel? dropTarget))
        {
            draggedColor ??= SelectedColorModel;

            if (draggedColor is not null)
            {
                // alter the drop position and drag-drop operation based on the pertinent colors
                if (isDraggingCustomColor)
                {
                    // the DropPosition is used to determine where the dragging color will be placed, so this ensures correct behavior when dragging into a different index
                    e.DragDrop.DropPosition &= ~DropPosition.OnItem;
                    e.DragDrop.Operation = DragDropOperation.Reorder;
                    e.DragDrop.Message = "Move";
                    e.IsHandled = true;
                }
            }

            return;
        }
        
        // case 2: Drag operation onto some area occupied by "CustomColors"
        if (!isDraggingCustomColor)
        {
            e.DragDrop.Operation = DragDropOperation.Copy;
            e.DragDrop.Message = "Add to Custom Colors";
            e.IsHandled = true;
        }
    }

    protected override void OnDropped(DragDropEventArgs e)
    {
        // A drop outside any accepting color model appends a copy of the dragged model's item, or
        // of the picked color when the drag carries no model.
        if (!TryGetDragDropInfo(e.DragDrop, out IColorViewModel? dropTarget))
        {
            e.IsHandled = true;
            IColorViewModel? draggedColor = e.DragDrop.Dragging.OfType<IColorViewModel>().FirstOrDefault() ?? SelectedColorModel;

            if (draggedColor is not null)
            {
                IColorViewModel copiedColorModel = _colorModelFactory();
                copiedColorModel.Item = draggedColor.Item;
                CustomColors.Add(copiedColorModel);
            }

            return;
        }

        e.IsHandled = true;
        IColorViewModel? droppedColor = e.DragDrop.Dragging.OfType<IColorViewModel>().FirstOrDefault() ?? SelectedColorModel;

        if (droppedColor is not null)
        {
            bool isDraggingCustomColor = CustomColors.Contains(droppedColor);

            if (e.DragDrop.DropPosition.HasFlag(DropPosition.OnItem))
                return;

            // The copy is inserted before the original is removed, so the index refers to the
            // unchanged list. With [A, B, C], dropping A after C gives index 3, the list becomes
            // [A, B, C, A'], and removing A leaves [B, C, A'].
            int dropIndex = CustomColors.IndexOf(dropTarget!);
            IColorViewModel colorModel = _colorModelFactory();
            colorModel.Item = droppedColor.Item;
            
            if (e.DragDrop.DropPosition.HasFlag(DropPosition.AfterItem))
                dropIndex++;

            CustomColors.Insert(dropIndex, colorModel);

            if (isDraggingCustomColor)
            {
                CustomColors.Remove(droppedColor);
            }
        }

        // Lets the target model complete its own drop handling, and hands any fault from that task
        // to the logging handler instead of awaiting it.
        dropTarget!.AcceptDrop(e.DragDrop).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }

    // Returns true only when the drop lands on a color model that accepts this drag. Otherwise it
    // resets the shared drag info's position and operation to None and returns false.
    private bool TryGetDragDropInfo(DragDropInfo dragDrop, out IColorViewModel? dropTarget)
    {
        dropTarget = null;

        if (dragDrop.DroppedOnto is IColorViewModel colorModel)
        {
            dropTarget = colorModel;

            if (dropTarget.TryGetDragDropInfo(dragDrop))
                return true;
        }

        dragDrop.DropPosition = DropPosition.None;
        dragDrop.Operation = DragDropOperation.None;
        return false;
    }

    private void SelectedCustomColors_ItemsChanged(object? sender, CollectionChangeEventArgs<IColorViewModel> e)
    {
        OnPropertyChanged(nameof(HasSelectedCustomColors));
    }

    #endregion

    #region bound properties

    public IColorViewModel SelectedColorModel { get; }
    public bool HasSelectedCustomColors => SelectedCustomColors.Count > 0;

    public Color? SelectedColor
    {
        get => SelectedColorModel.Item?.Value;
        set
        {
            SelectedColorModel.Item = value.HasValue ? Boxed.Box(value.Value) : null;
            // Raises notifications for the model, its Item path and this property, so bindings to
            // any of the three refresh.
            OnPropertyChanged(nameof(SelectedColorModel));
            OnPropertyChanged("SelectedColorModel.Item");
            OnPropertyChanged();
        }
    }

    #endregion
}

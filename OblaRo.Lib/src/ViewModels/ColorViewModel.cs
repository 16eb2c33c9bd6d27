/*
 * Edits a single boxed color and exposes it to bindings as hex text, RGB channels and HSL
 * components. Every setter reads the current color, or the default color when Item is null,
 * changes one component and replaces Item with a newly boxed value. That replacement runs
 * OnItemChanged, which re-announces every derived property. For drag and drop, another color view
 * model is accepted as a copy source: drag-over shows a "Set Color" copy hint, and a drop takes
 * over the dragged model's Item.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross.Base;
using MvvmCross.Commands;
using OblaRo.Drawing;
using OblaRo.Extensions;
using static OblaRo.Extensions.NumericExtensions;

namespace OblaRo.ViewModels
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IColorViewModel))]
    public class ColorViewModel : ItemViewModel<IBoxed<Color>>, IColorViewModel
    {
        #region Construction 

        public ColorViewModel(IViewModelContext viewModelContext) : base(viewModelContext)
        {
            // Drops are enabled from construction, so the drag-over and drop overrides below can
            // take color view models.
            IsDropAllowed = true;
        }

        #endregion

        #region Operations

        /// <summary>
        /// If the drag carries a color view model, fills in the same message and copy operation
        /// that OnDragOver sets; otherwise leaves dragDrop unchanged and returns false.
        /// </summary>
        public bool TryGetDragDropInfo(DragDropInfo dragDrop)
        {
            var dragging = dragDrop.Dragging.OfType<IColorViewModel>().FirstOrDefault();
            if(dragging == null) return false;

            dragDrop.Message = "Set Color";
            dragDrop.Operation = DragDropOperation.Copy;
            return true;
        }

        public Task AcceptDrop(IDragDropInfo dragDrop) => Task.CompletedTask;

        #endregion

        #region Base Overrides

        /// <summary>
        /// Every exposed component is computed from Item, so each one is re-announced whenever Item
        /// changes.
        /// </summary>
        protected override void OnItemChanged()
        {
            base.OnItemChanged();
            OnPropertyChanged(nameof(Hex));
            OnPropertyChanged(nameof(Red));
            OnPropertyChanged(nameof(Green));
            OnPropertyChanged(nameof(Blue));
            OnPropertyChanged(nameof(Hue));
            OnPropertyChanged(nameof(Saturation));
            OnPropertyChanged(nameof(Luminance));
        }

        /// <summary>
        /// Only the first color view model among the dragged items counts; when there is none, the
        /// event stays as the base left it and is not marked handled.
        /// </summary>
        protected override void OnDragOver(DragDropEventArgs e)
        {
            base.OnDragOver(e);

            var dragging = e.DragDrop.Dragging.OfType<IColorViewModel>().FirstOrDefault();
            if(dragging == null) return;

            e.DragDrop.Message  = "Set Color";
            e.DragDrop.Operation = DragDropOperation.Copy;
            e.IsHandled = true;
        }

        protected override void OnDropped(DragDropEventArgs e)
        {
            // When nothing dragged is a color view model, Item keeps its value and only the base
            // handler runs; otherwise Item is replaced before the base handler runs.
            var dragging = e.DragDrop.Dragging.OfType<IColorViewModel>().FirstOrDefault();
            if(dragging != null)
            {
                Item = dragging.Item;
            }

            base.OnDropped(e);
        }

        #endregion

        #region Properties

        public IList<IColorViewModel> Collection { get; set; }

        /// <summary>
        /// Text that Color.TryParse rejects is ignored and Item keeps its value, and an equal color
        /// is not re-boxed; with no Item the getter returns an empty string.
        /// </summary>
        public string Hex { get => Item?.Value.Hex ?? string.Empty;
                            set
                            {
                                if(!Color.TryParse(value, out var color)) return;

                                if(Item?.Value != color) Item = color.Box();
                            }}

        public int? Red   {  get => Item?.Value.R;
                             set
                             {
                                 // The unclamped value is compared first and then clamped to
                                 // 0-255: setting 300 when R is 10 gives R 255 with G and B kept.
                                 // The first constructor argument is always 255, whatever the old
                                 // color held there.
                                 var color = Item?.Value ?? default(Color);
                                 if(value != null && value != color.R) Item = new Color(255, (byte)((int)value).Constrain(0, 255),
                                                                                           color.G,
                                                                                           color.B).Box();
                             }}

        public int? Green {  get => Item?.Value.G;
                             set
                             {
                                 var color = Item?.Value ?? default(Color);
                                 if(value != null && value != color.G) Item = new Color(255, color.R,
                                                                                           (byte)((int)value).Constrain(0, 255),
                                                                                           color.B).Box();
                             }}

        public int? Blue {   get => Item?.Value.B;
                             set
                             {
                                 var color = Item?.Value ?? default(Color);
                                 if(value != null && value != color.B) Item = new Color(255, color.R,
                                                                                           color.G,
                                                                                           (byte)((int)value).Constrain(0, 255)).Box();
                             }}

        public float? Hue {  get => Item?.Value.Hue;
                             set
                             {
                                 var color = Item?.Value ?? default(Color);
                                 // Hue is clamped to 0-359, so 400 becomes 359, and FromHsl
                                 // rebuilds the color with the current saturation and luminance.
                                 if(value != null && value != color.Hue) Item = Color.FromHsl(((float)value).Constrain(0.0F, 359.0F),
                                                                                              color.Saturation,
                                                                                              color.Luminance).Box();
                             }}

        public float? Saturation {   get => Item?.Value.Saturation;
                                     set
                                     {
                                         var color = Item?.Value ?? default(Color);
                                         // Saturation is clamped to 0-1, so 1.5 becomes 1, while
                                         // hue and luminance are carried over from the current
                                         // color.
                                         if(value != null && value != color.Saturation) Item = Color.FromHsl(color.Hue,
                                                                                                             ((float)value).Constrain(0.0F, 1.0F),
                                                                                                             color.Luminance).Box();
                                     }}

        public float? Luminance {    get => Item?.Value.Luminance;
                                     set
                                     {
                                         var color = Item?.Value ?? default(Color);
                                         // Luminance is clamped to 0-1 in the same way, and hue
                                         // and saturation are carried over from the current color.
                                         if(value != null && value != color.Luminance) Item = Color.FromHsl(color.Hue,
                                                                                                            color.Saturation,
                                                                                                            ((float)value).Constrain(0.0F, 1.0F)).Box();
                                     }}

        #endregion
    }
}

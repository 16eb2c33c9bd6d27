using System;
using Autofac.Core;
using Humanizer.Bytes;
using OblaRo.Extensions;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.ViewModels.Diagnostics
{
	/// <summary>Defines a service to edit a display layout.</summary>
	[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IDisplaysViewModel))]
	public class DisplaysViewModel : DockableViewModelBase, IDisplaysViewModel
	{
		#region Fields
		float _totalHeight;
		float _totalWidth;
		float _layoutHeight;
		float _layoutWidth;
		Spatial.Thickness _layoutPadding;
		#endregion

		#region Constructors
		/// <summary>Initializes a new instance of the <see cref="DisplaysViewModel" /> class.</summary>
		/// <param name="viewModelContext">The view-model context.</param>
		public DisplaysViewModel(IViewModelContext viewModelContext) : base(viewModelContext)
		{
			DisplayName = "Displays";
		}
		#endregion

		#region Event Handlers

		void HandleDisplaysCollectionChanged(object? sender, EventArgs e)
		{
			UpdateLayoutPadding();
		}
		
		#endregion
		
		#region Methods
		/// <summary>
		/// Computes the letterbox padding that fits the combined display aspect inside the layout
		/// area. For a 400x200 layout and 4:3 displays, each side gets (400 - 200 * 1.333) / 2 ≈
		/// 66.7 horizontal padding.
		/// </summary>
		void UpdateLayoutPadding()
		{
			var pixelBounds = NavigationService.Presentation.Displays.GetPixelBounds();
			var layoutSize = new Spatial.Size(LayoutWidth, LayoutHeight);
			// A wider layout than the displays pads left and right; otherwise top and bottom are
			// padded.
			if ( layoutSize.Aspect > pixelBounds.Aspect)
			{
				var width = (LayoutWidth - LayoutHeight * pixelBounds.Aspect.Ratio) / 2;
				LayoutPadding = new Spatial.Thickness(width, 0);
			}
			else
			{
				var height = (LayoutHeight - LayoutWidth / pixelBounds.Aspect.Ratio) / 2;
				LayoutPadding = new Spatial.Thickness(0, height);
			}
		}
		#endregion

		#region Base Class Overrides

		/// <summary>Called when the associated view or window has appeared.</summary>
		protected override void OnViewAppeared()
		{
			base.OnViewAppeared();
			// Subscribed only while visible and removed on disappear, so this single-instance
			// view-model does not keep reacting after its view closes.
			NavigationService.Presentation.DisplaysChanged += HandleDisplaysCollectionChanged;
			// Recomputed on appear because the displays may have changed while unsubscribed.
			UpdateLayoutPadding();
		}

		/// <summary>Called when the associated view or window has disappeared.</summary>
		protected override void OnViewDisappeared()
		{
			NavigationService.Presentation.DisplaysChanged -= HandleDisplaysCollectionChanged;
			base.OnViewDisappeared();
		}

		#endregion

		#region Properties

		/// <summary>Gets the available padding around the layout area.</summary>
		public Spatial.Thickness LayoutPadding
		{
			get => _layoutPadding;
			set => Notifier.SetProperty(ref _layoutPadding, value);
		}

		/// <summary>Gets or sets the width of each unit of the layout area.</summary>
		public float LayoutWidth
		{
			get => _layoutWidth;
			set
			{
				if (Notifier.SetProperty(ref _layoutWidth, value))
				{
					UpdateLayoutPadding();
					OnPropertyChanged(nameof(LayoutWidth));
				}
			}
		}

		/// <summary>Gets or sets the height of each unit of the layout area.</summary>
		public float LayoutHeight
		{
			get => _layoutHeight;
			set
			{
				if (Notifier.SetProperty(ref _layoutHeight, value))
				{
					UpdateLayoutPadding();
					OnPropertyChanged(nameof(LayoutHeight));
				}
			}
		}

		/// <summary>Gets the total width of all displays.</summary>
		public float TotalWidth
		{
			get => _totalWidth;
			set => Notifier.SetProperty(ref _totalWidth, value);
		}

		/// <summary>Gets the total height of all displays.</summary>
		public float TotalHeight
		{
			get => _totalHeight;
			set => Notifier.SetProperty(ref _totalHeight, value);
		}
		#endregion
	}
}

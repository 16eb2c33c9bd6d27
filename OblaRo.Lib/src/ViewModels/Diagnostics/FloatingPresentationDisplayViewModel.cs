/*
 * Builds a floating presentation display on a placeholder display of 640 by 480 pixels, because
 * the base constructor needs a display before any size is chosen. Each instance takes the next
 * number from a counter shared by all instances, fills a fixed list of common resolutions and
 * preselects one. Whenever the base refreshes the display name, the name is prefixed with that
 * number and copied to the target display, if one is set.
 */
using System.Diagnostics.CodeAnalysis;
using Autofac.Core;
using OblaRo.Collections;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.ViewModels.Diagnostics
{
	/// <summary>Defines the view-model that provides a way to create a floating display.</summary>
	[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IFloatingPresentationDisplayViewModel))]
	public class FloatingPresentationDisplayViewModel : PresentationDisplayViewModelBase, IFloatingPresentationDisplayViewModel
	{
		#region Fields
		static int _currentId;
		ItemViewModel? _selectedSize;
		#endregion

		#region Constructors
		/// <summary>Initializes a new instance of the <see cref="FloatingPresentationDisplayViewModel" /> class.</summary>
		/// <param name="keyHookService">The key hook service.</param>
		/// <param name="presentationContext">The presentation context.</param>
		public FloatingPresentationDisplayViewModel(IKeyHookService keyHookService, IPresentationContext presentationContext) : base(CreateDummyDisplay(), keyHookService, presentationContext)
		{
			// Pre-increment means the first instance gets 1, the next 2, and so on; the counter is
			// never decremented, so numbers are not reused.
			Id = ++_currentId;
			Sizes.SetItems(ReadOnlyArray.ToReadOnly(new ItemViewModel[]
			{
				new ItemViewModel(new Spatial.Size(720, 480), "720x480 (3:2) 480p DVD", ViewModelContext),
				new ItemViewModel(new Spatial.Size(1024, 768), "1024×768 (4:3)", ViewModelContext),
				new ItemViewModel(new Spatial.Size(1280, 1024), "1280×1024 (5:4)", ViewModelContext),
				new ItemViewModel(new Spatial.Size(1280, 720), "1280×720 (16:9) 720p HD", ViewModelContext),
				new ItemViewModel(new Spatial.Size(1920, 1080), "1920×1080 (16:9) 1080p HD", ViewModelContext),
				new ItemViewModel(new Spatial.Size(2560, 1440), "2560×1440 (16:9) QHD", ViewModelContext),
				new ItemViewModel(new Spatial.Size(3840, 2160), "3840×2160 (16:9) 4K", ViewModelContext),
				new ItemViewModel(new Spatial.Size(5120, 2880), "5120×2880 (16:9) 5K", ViewModelContext),
				new ItemViewModel(new Spatial.Size(7680, 4320), "7680×4320 (16:9) 8K", ViewModelContext),
			}));
			// Index 3 is the fourth entry, 1280×720, which becomes the default selection.
			SelectedSize = Sizes[3];
		}
		#endregion

		#region Base Class Overrides

		/// <summary>Refreshes the display name when it changes.</summary>
		protected override void RefreshDisplayName()
		{
			base.RefreshDisplayName();
			// Runs after the base refresh so it reads the refreshed name; with Id 2 and a base
			// name of "Main" the result is "Floating Display #2: Main".
			string displayName = "Floating Display #" + Id + ": " + DisplayName;
			DisplayName = displayName;
			if ( TargetDisplay != null )
				TargetDisplay.Name = displayName;
		}

		#endregion
		
		#region Methods
		[SuppressMessage("ReSharper", "ConvertToObjectInitializer")]
		[SuppressMessage("ReSharper", "UseObjectOrCollectionInitializer")]
		private static Devices.IDisplay CreateDummyDisplay()
		{
			Devices.Display d = new();
			// Placed at origin 0,0, giving the base a 640 by 480 pixel area until a real size is
			// applied.
			d.PixelBounds = new Spatial.ExtentI(0, 0, 640, 480);
			return d;
		}
		#endregion
		
		#region Properties
		/// <summary>Gets the common sizes from which to choose.</summary>
		public ObservableList<ItemViewModel> Sizes { get; } = new();

		/// <summary>Gets an ID for this instance.</summary>
		public int Id { get; }

		/// <summary>Gets or sets the selected size.</summary>
		public ItemViewModel? SelectedSize
		{
			get => _selectedSize;
			set => Notifier.SetProperty(ref _selectedSize, value);
		}
		#endregion
	}
}

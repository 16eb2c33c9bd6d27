using System;
using System.Linq;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Spatial;

namespace OblaRo.Settings
{
	/// <summary>
	/// Provides serialized settings to use to modify an <see cref="Annotation"/>.
	/// </summary>
	public abstract class AnnotationSettings : SettingsBase<AnnotationSettings>,
		ICanCopyTo<Annotation>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="AnnotationSettings"/> class.
		/// </summary>
		protected AnnotationSettings() { }

		/// <summary>
		/// No initializer, so MinSize holds a default Size until SetDefaults or the setter assigns
		/// it.
		/// </summary>
		private OblaRo.Spatial.Size _minSize;

		/// <summary>
		/// Occurs when the color of an annotation changes.
		/// </summary>
		public event EventHandler? ColorChanged;

		/// <summary>
		/// Sets the default settings for this object.
		/// </summary>
		public override void SetDefaults()
		{
			// Only MinSize gets a default here. An override should call this to keep that default.
			MinSize = new(10);
		}

		/// <summary>
		/// Copies the properties of this object to the specified <paramref name="destination"/>.
		/// </summary>
		/// <param name="destination">The destination where the values from this object ought to be copied.</param>
		/// <param name="deepCopy">If set to <c>true</c>, this call will copy all child properties in addition to the immediate properties of this object.</param>
		public virtual void CopyTo(Annotation destination, bool deepCopy = false) { }

		/// <summary>
		/// Copies the properties of this object to the specified <paramref name="destination"/>.
		/// </summary>
		/// <param name="destination">The destination where the values from this object ought to be copied.</param>
		/// <param name="deepCopy">If set to <c>true</c>, this call will copy all child properties in addition to the immediate properties of this object.</param>
		public override void CopyTo(AnnotationSettings destination, bool deepCopy = false) { }

		/// <summary>
		/// Raises the <see cref="ColorChanged"/> event.
		/// </summary>
		protected void RaiseColorChanged()
		{
			// ColorChanged is raised before the PredominantColor property notification.
			Notifier.RaiseEvent(ColorChanged, false);
			OnPropertyChanged(nameof(PredominantColor));
		}

		/// <summary>
		/// Gets the predominant color.
		/// </summary>
		/// <value>The predominant color.</value>
		public virtual Color? PredominantColor
		{
			// The base always reads null and ignores writes, so only an override can report or
			// store a color.
			get => null;
			set { }
		}

		/// <summary>
		/// Gets or sets the minimum size of the annotations normalized width and height value.
		/// </summary>
		/// <value>
		/// The minimum size of the annotation normalized width and height value.
		/// </value>
		public OblaRo.Spatial.Size MinSize
		{
			get => _minSize;
			// The value is stored as given, with no lower limit and no ColorChanged.
			set => Notifier.SetProperty(ref _minSize, value);
		}
	}
}

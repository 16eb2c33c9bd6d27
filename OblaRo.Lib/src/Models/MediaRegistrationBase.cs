/*
 * Base for media registration objects that holds the media and app contexts, reads registration
 * settings live from the app settings, and tracks observable media and registration types.
 */
using OblaRo.Media;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.Models
{
	public abstract class MediaRegistrationBase : ObservableObject
	{
		protected MediaRegistrationBase(IMediaContext mediaContext, IOblaRoContext oblaRoContext)
		{
			OblaRoContext = oblaRoContext;
			MediaContext = mediaContext;
		}
		
		private MediaType _mediaType;
		private MediaRegistrationType _registrationType;

		protected IOblaRoContext OblaRoContext { get; }
		protected IMediaContext MediaContext { get; }
		protected RegistrationSettings Settings => OblaRoContext.AppSettings.MediaRegistration;

		public MediaType MediaType
		{
			get { return _mediaType; }
			protected set { Notifier.SetProperty(ref _mediaType, value); }
		}

		public MediaRegistrationType RegistrationType
		{
			get { return _registrationType; }
			set
			{
				// Only a real change goes on: the subclass hook runs first, then the
				// RegistrationType change is raised explicitly.
				if (!Notifier.SetProperty(ref _registrationType, value, out _)) return;
				OnRegistrationTypeChanged();
				OnPropertyChanged(nameof(RegistrationType));
			}
		}

		protected virtual void OnMediaTypeChanged()
		{
		}

		protected virtual void OnRegistrationTypeChanged()
		{
		}
	}
}

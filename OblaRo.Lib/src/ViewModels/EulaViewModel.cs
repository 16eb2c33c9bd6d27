/*
 * Backs a license-agreement dialog. The constructor sets the title and points EulaUri at the
 * license path from OblaRoContext. Two independent flags record agreement or refusal, and each
 * setter also raises a change notice for HasResponded so bound views refresh.
 */
using OblaRo;
using OblaRo.Models;
using OblaRo.Services;

using System;

using MvvmCross.Commands;
using MvvmCross.ViewModels;

namespace OblaRo.ViewModels
{
    [ServiceRegistration( ServiceInstanceScope.InstancePerDependency, typeof(IEulaViewModel) )]
    public class EulaViewModel : DialogViewModelBase, IEulaViewModel
    {
        public EulaViewModel( IViewModelContext viewModelContext )
            : base( viewModelContext )
        {
            DisplayName = "License Agreement" ;
            // The Uri constructor throws UriFormatException when the path is relative or
            // malformed.
            _eulaUri = new Uri( OblaRoContext.Paths.Eula ) ;
        }

        #region State

        private Uri _eulaUri ;
        public Uri EulaUri 
        {
          get { return _eulaUri; }
          set { Notifier.SetProperty( ref _eulaUri, value ) ; }
        }

        private bool _agrees ;
        /// <summary>
        /// Computed from both flags, with no backing field; it is true when either flag is set,
        /// even if both are.
        /// </summary>
        public bool HasResponded => Agrees || DoesNotAgree ;

        public bool Agrees
        {
          get { return _agrees; }
          set { Notifier.SetProperty( ref _agrees, value ) ; OnPropertyChanged( nameof(HasResponded) ) ; }
        }

        private bool _doesNotAgree ;
        public bool DoesNotAgree
        {
          get { return _doesNotAgree; }
          set { Notifier.SetProperty( ref _doesNotAgree, value ) ; OnPropertyChanged( nameof(HasResponded) ) ; }
        }

        #endregion
    }
}

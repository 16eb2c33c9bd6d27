/*
 * Configures MvvmCross startup for WPF. The constructor initialises global edition state before
 * anything else runs. View models are found in the library assembly and views in the WPF assembly.
 * Services from a fixed list of assemblies are registered into an Autofac container, which then
 * backs MvvmCross IoC. The view lookup is widened so that view-model interfaces map to the same
 * views as their classes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autofac;
using Autofac.Extras.MvvmCross;
using MvvmCross;
using MvvmCross.IoC;
using MvvmCross.Platforms.Wpf.Core;
using MvvmCross.Platforms.Wpf.Presenters;
using MvvmCross.ViewModels;
using MvvmCross.Views;
using OblaRo.Collections;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.Views;

namespace OblaRo
{
	/// <summary>
	/// Application startup configuration.
	/// </summary>
	public abstract class SetupBase<TAppContext> : MvxWpfSetup<App<TAppContext>> where TAppContext : class, IAppContext
	{
		/// <summary>
		/// Each assembly is found through a type it contains, and the properties are static, so
		/// they can be read before any setup instance exists.
		/// </summary>
		public static Assembly LibAssembly { get; } = typeof(App<>).Assembly;			// OblaRo.Lib
		public static Assembly WpfAssembly { get; } = typeof(MainView).Assembly;		// OblaRo.Wpf
		public static Assembly WindowsAssembly { get; } = typeof(Setup).Assembly;		// GaldaVia

		/// <summary>
		/// The edition is set first, so the services read its features (the licence providers).
		/// </summary>
		protected SetupBase()
		{
			// A non-debug build initialises as public, because isPublic is the inverse of
			// BuildInfo.IsDebug.
			Globals.Init(new WindowsSkuInfo(), isPublic: !BuildInfo.IsDebug);
		}

		public override IEnumerable<Assembly> GetViewModelAssemblies() { yield return LibAssembly; }
		public override IEnumerable<Assembly> GetViewAssemblies() { yield return WpfAssembly; }

		/// <summary>
		/// Subclasses can override this to change the scan list, which runs from the core
		/// assemblies to the media, PDF and reporting ones.
		/// </summary>
		protected virtual IEnumerable<Assembly> GetServiceAssemblies()
		{
			yield return LibAssembly;			// OblaRo.Lib
			yield return WpfAssembly;			// OblaRo.Wpf
			yield return WindowsAssembly;		// GaldaVia
			yield return typeof(Windows.Media.LavAudiovisualPlayer).Assembly;
			yield return typeof(Windows.Media.IMediaFoundationWaveformProvider).Assembly;	// OblaRo.Windows.Media
			yield return typeof(Media.IFFmpegAudiovisualEncoder).Assembly;		// OblaRo_FFmpeg
			yield return typeof(Media.TextSharpPdfDocument).Assembly;	// OblaRo_iTextSharp
			yield return typeof(DocXReportingEngine).Assembly;	// OblaRo_DocX
		}

		protected override IMvxViewsContainer InitializeViewLookup(IDictionary<Type, Type> viewModelViewLookup)
		{
			// The keys are copied first because the loop adds to the dictionary, and adding while
			// enumerating the live Keys collection would throw.
			var viewModels = viewModelViewLookup.Keys.ToReadOnly();
			var vmType = typeof(IViewModel);
			foreach (var vm in viewModels)
			{
				// For example, a class implementing an interface named IFooViewModel that extends
				// IViewModel gets IFooViewModel mapped to the class's view. Interfaces whose names
				// don't end in "ViewModel" are ignored.
				foreach (var itf in vm.GetInterfaces().Where(i => vmType.IsAssignableFrom(i) && i.Name.EndsWith("ViewModel")))
				{
					// Existing entries are never overwritten, so the first class seen that claims
					// an interface keeps the mapping.
					if (!viewModelViewLookup.ContainsKey(itf))
						viewModelViewLookup.Add(itf, viewModelViewLookup[vm]);
				}
			}

			var container = Mvx.IoCProvider.Resolve<IMvxViewsContainer>();
			container.AddAll(viewModelViewLookup);
			return container;
		}

		protected override IMvxWpfViewPresenter CreateViewPresenter(System.Windows.Controls.ContentControl root)
		{ return new ViewPresenter(root); }

		protected override IMvxIoCProvider CreateIocProvider()
		{
			var b = new ContainerBuilder();
			// All registrations must be on the builder before Build, because the built container
			// is what the provider wraps.
			RegisterServices(b);

			var container = b.Build();
			return new AutofacMvxIocProvider(container);
		}

		protected virtual void RegisterServices(ContainerBuilder builder)
		{
			// The list is read once into a read-only array, which is handed to the registration
			// scan.
			var assemblies = GetServiceAssemblies().ToArray().AsReadOnlyArray();
			builder.Register(assemblies);
		}
	}
}

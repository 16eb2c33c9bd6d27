/*
 * Configures MvvmCross for the WPF shell. View models come from the library assembly and views
 * from the WPF assembly. Services are registered into an Autofac container built from a wider set
 * of assemblies. The view lookup is widened so that a view can also be found through a view model
 * interface.
 */
using Autofac;
using Autofac.Extras.MvvmCross;
using MvvmCross;
using MvvmCross.IoC;
using MvvmCross.Platforms.Wpf.Core;
using MvvmCross.Platforms.Wpf.Presenters;
using MvvmCross.ViewModels;
using MvvmCross.Views;
using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;

namespace OblaRo
{
    public class Setup : SetupBase<IMacOblaRoContext>
    {
        public Setup() { }
    }

    public abstract class SetupBase<TAppContext> : MvxWpfSetup<App<TAppContext>>
        where TAppContext : class,  IAppContext
    {
        public override IEnumerable<Assembly> GetViewModelAssemblies() => new[] { SetupBase<TAppContext>.LibAssembly };
        public override IEnumerable<Assembly> GetViewAssemblies() => new[] { SetupBase<TAppContext>.WpfAssembly };
        /// <summary>
        /// Assemblies scanned for service registration; an override adds or removes whole
        /// assemblies.
        /// </summary>
        protected virtual IEnumerable<Assembly> GetServiceAssemblies() => new Assembly[]
        {
            SetupBase<TAppContext>.LibAssembly,
            SetupBase<TAppContext>.WpfAssembly,
            SetupBase<TAppContext>.MacAssembly,
            SetupBase<TAppContext>.AppAssembly,
            typeof(MetaVlcAudiovisualPlayer).Assembly,
            typeof(IFFmpegAudiovisualEncoder).Assembly,
            typeof(ISkiaImageMedia).Assembly,
            typeof(TextSharpPdfDocument).Assembly,
            typeof(DocXReportingEngine).Assembly,
        };

        protected override IMvxViewsContainer InitializeViewLookup(IDictionary<Type, Type> viewModelViewLookup) {
            // The loop below adds entries to viewModelViewLookup, so it walks this separate key
            // list rather than the live Keys.
            var viewModelTypes = viewModelViewLookup.Keys.ToReadOnly();
            var vmType = typeof(IViewModel);

            foreach (var targetType in viewModelTypes) {
                // Only interfaces that are IViewModel types and whose names end in ViewModel
                // qualify. For example, a FooViewModel mapped to FooView that implements
                // IFooViewModel also gets IFooViewModel mapped to FooView.
                var interfaceTypes = targetType.GetInterfaces()
                    .Where(i => vmType.IsAssignableFrom(i) && i.Name.EndsWith("ViewModel"));

                foreach (var interfaceType in interfaceTypes) {
                    // An interface that is already mapped keeps its first view. If two view models
                    // share an interface, the one met earlier in the key order wins.
                    if (!viewModelViewLookup.Keys.Contains(interfaceType)) {
                        viewModelViewLookup.Add(interfaceType, viewModelViewLookup[targetType]);
                    }
                }
            }

            var container = Mvx.IoCProvider.Resolve<IMvxViewsContainer>();
            container.AddAll(viewModelViewLookup);
            return container;
        }   //  InitializeViewLookup(IDictionary<Type, Type> viewModelViewLookup)

        protected override IMvxWpfViewPresenter CreateViewPresenter(ContentControl root) => new ViewPresenter(root);

        protected override IMvxIoCProvider CreateIocProvider()
        {
            var builder = new ContainerBuilder();
            // All registration happens here, before Build, so an override of RegisterServices must
            // add everything the provider will need.
            this.RegisterServices(builder);
            var container = builder.Build();
            return new AutofacMvxIocProvider(container);
        }   //  CreateIocProvider ()

        protected virtual void RegisterServices(ContainerBuilder builder)
        {
            var assemblies = GetServiceAssemblies()
                .ToArray()
                .AsReadOnlyArray();
            builder.Register(assemblies);
        }   //  RegisterServices (builder)

        public static Assembly LibAssembly { get; } = typeof(App<>).Assembly;

        public static Assembly WpfAssembly { get; } = typeof(MainView).Assembly;

        public static Assembly MacAssembly { get; } = typeof(Setup).Assembly;

        /// <summary>
        /// GetEntryAssembly can return null when the process was not started from a managed entry
        /// point.
        /// </summary>
        public static Assembly AppAssembly { get; } = Assembly.GetEntryAssembly();
    }
}

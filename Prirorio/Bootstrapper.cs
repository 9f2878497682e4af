#region

using System;
using System.IO;
using System.Xaml;
using Prirorio.Model;
using Prirorio.Network;
using Prirorio.Services;
using Prirorio.Services.RemoteControl;
using Prirorio.Services.Settings;
using Prirorio.ViewModels;
using Prism.Events;
using Unity;
using Unity.Lifetime;

#endregion

namespace Prirorio
{
    /// <summary>
    /// Loads the configuration and builds the master container on the UI thread, before any window.
    /// </summary>
    public static class Bootstrapper
    {
        #region Properties

        /// <summary>
        /// Exists before Configure runs, so App can always dispose it.
        /// </summary>
        public static IUnityContainer Container { get; } = new UnityContainer();

        /// <summary>
        /// The main window's view model.
        /// </summary>
        public static MainVm MainVm => Container.Resolve<MainVm>();

        #endregion

        #region Methods

        /// <summary>
        /// Registers the master singletons and starts the application and remote API services.
        /// </summary>
        public static Configuration Configure()
        {
            var configurationService = new ConfigurationService();
            var configuration = LoadConfiguration(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configuration.xaml"), configurationService);

            Container.RegisterInstance(configuration);
            Container.RegisterInstance(configurationService);
            Container.RegisterInstance<IConfigurationService>(configurationService);
            foreach (var dependency in configuration.Dependencies)
                Container.RegisterInstance(dependency.GetType(), dependency);
            Container.RegisterInstance(configuration.Cluster);
            Container.RegisterType<IClusterDiscovery, ClusterDiscovery>(new ContainerControlledLifetimeManager());
            // Prism's UIThread subscriptions post to the context current when the aggregator is built.
            Container.RegisterInstance<IEventAggregator>(new EventAggregator());
            Container.RegisterInstance(new RmtEventAggregator());
            Container.RegisterType<RmtQueryService>(new ContainerControlledLifetimeManager());
            Container.RegisterType<SecurityService>(new ContainerControlledLifetimeManager());
            Container.RegisterType<DeviceParametersService>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IDeviceParametersService, DeviceParametersService>();
            Container.RegisterType<DialogService>(new ContainerControlledLifetimeManager());
            Container.RegisterType<MainVm>(new ContainerControlledLifetimeManager());
            Container.RegisterType<RemoteApiService>(new ContainerControlledLifetimeManager());
            Container.RegisterType<ApplicationService>(new ContainerControlledLifetimeManager());

            // The application service builds the main view model, which answers remote requests.
            Container.Resolve<ApplicationService>().Initialize();
            Container.Resolve<RemoteApiService>().Initialize();
            return configuration;
        }

        /// <summary>
        /// Reads the configuration file and applies the user's overrides of its [CanOverride] values.
        /// </summary>
        internal static Configuration LoadConfiguration(string path, ConfigurationService configurationService)
        {
            var configuration = (Configuration)XamlServices.Load(path);
            configurationService.SetAppConfigPath(path);
            configurationService.InitializeConfiguration(configuration);
            return configuration;
        }

        #endregion
    }
}

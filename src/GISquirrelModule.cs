/*
 * Acts as the add-in's module object: it exposes the singleton instance, product and version
 * strings, and startup and shutdown hooks. Version and build time are read lazily from the
 * executing assembly by one shared helper and cached in static fields. On initialization it
 * registers three services in the shared service container. It also closes the Load Features dock
 * pane both after startup and on shutdown.
 */
using ArcGIS.Desktop.Framework;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Threading;

namespace Seldanix.GISquirrel.Pro
{
#pragma warning disable CS1591
    internal class GISquirrelModule : ArcGIS.Desktop.Framework.Contracts.Module
    {
        private static GISquirrelModule _this;

        private static string _version;
        private static string _buildTime;

        /// <summary>
        /// Retrieve the singleton instance to this module here
        /// </summary>
        public static GISquirrelModule Current
        {
            get
            {
                // The lookup result is cached, but a null result is not, so the lookup repeats on
                // the next read.
                return _this ?? (_this = (GISquirrelModule)FrameworkApplication.FindModule("seldanix_GISquirrel_Module"));
            }
        }

        public static string ProductName
        {
            get
            {
                return "GISquirrel for ArcGIS Pro";
            }
        }

        public static string VersionString
        {
            get
            {
                return $"{ProductName} {Version}, built {BuildTime}";
            }
        }

        public static string Copyright
        {
            get
            {
                return $"Copyright ©{DateTime.Now.Year} Contoso Corporation. All Rights Reserved";
            }
        }

        /// <summary>
        /// Application version.
        /// </summary>
        public static string Version
        {
            get
            {
                // One GetVersion call fills both cached fields, so reading either property first
                // also fills the other.
                if (string.IsNullOrEmpty(_version))
                    GetVersion();
                return _version;
            }
        }

        /// <summary>
        /// Application build time.
        /// </summary>
        public static string BuildTime
        {
            get
            {
                if (string.IsNullOrEmpty(_buildTime))
                    GetVersion();
                return _buildTime;
            }
        }

        /// <summary>
        /// Get the version and build time
        /// </summary>
        private static void GetVersion()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            var fileVersionAttribute = assembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
            _version = fileVersionAttribute.Any() ? string.Join(@".", ((AssemblyFileVersionAttribute)fileVersionAttribute[0]).Version.Split('.').Take(3).ToArray()) : assembly.GetName().Version.ToString();

            FileInfo file = new FileInfo(assembly.Location);
            // The build time is the assembly file's last-write time in the current culture's short
            // date and time format.
            _buildTime = file.LastWriteTime.ToString(@"g");
        }

        protected override bool Initialize()
        {
            // If the base module fails to initialize, no services are registered and the pane is
            // not closed.
            if (!base.Initialize()) return false;

            //The services the metadata editor fetches
            ServiceLocator.ServiceContainer.Instance.AddService<global::Settings.Interfaces.ISettingsManager>(new global::Settings.SettingsManager());
            ServiceLocator.ServiceContainer.Instance.AddService<MLib.Interfaces.IAppearanceManager>(new MLib.AppearanceManager());
            ServiceLocator.ServiceContainer.Instance.AddService<HL.Interfaces.IThemedHighlightingManager>(HL.Manager.ThemedHighlightingManager.Instance);

            //Close the Load Features pane if restored on startup
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Db.MapHelpers.ClosePane(XamlIds.DockPaneLoadFeatures);
            }), DispatcherPriority.Loaded);
            return true;
        }

        protected override void Uninitialize()
        {
            Db.MapHelpers.ClosePane(XamlIds.DockPaneLoadFeatures);
            base.Uninitialize();
        }
        protected override bool CanUnload()
        {
            // Always allows the application to unload this module.
            return true;
        }
    }
#pragma warning restore CS1591
}

using System;
using System.Text.Json;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Extensions.Configuration;
using DALRITRO.Helpers;
using DALRITRO.Helpers.Google;
using Microsoft.Toolkit.Uwp.Notifications;

namespace SolroNor
{
    /// <summary>
    /// Holds process-wide state that Main sets once and other code reads as static fields.
    /// </summary>
    public static class Program
    {
        public static CustomApplicationContext appContext;
        public static AppConfig appConfig;
        public static GoogleConfig googleConfig;

        /// <summary>
        /// The path to the Startup Folder in File Explorer (can be accessed with shell:startup)
        /// </summary>
        private static string _StartupFolderPath;
        /// <summary>
        /// Resolved on first use and cached. An empty result is not cached, so the lookup runs
        /// again on the next read.
        /// </summary>
        private static string StartupFolderPath
        {
            get
            {
                if (string.IsNullOrEmpty(_StartupFolderPath))
                {
                    _StartupFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                }
                return _StartupFolderPath;
            }
        }

        private static string CloudConfigPath => Path.Combine(Application.StartupPath, "cloudSettings.json");

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        /// 
        [STAThread]
        public static void Main()
        {
            // Holds the named mutex for the whole run. A second copy gets firstInstance false and
            // returns from Main without showing anything.
            bool firstInstance;

            // If variable 'firstInstance' is false, the mutex is already owned by some other process.
            using (Mutex mutex = new Mutex(true, @"Local\Fabrikam Cloud Backup", out firstInstance))
            {
                // This construct is done to avoid double execution of the same application. 
                if (firstInstance)
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);

                    // The JSON file is required, so a missing appSettings.json throws here.
                    // Environment variables are added later, so they override matching JSON keys.
                    IConfigurationBuilder builder = new ConfigurationBuilder().AddJsonFile("appSettings.json").AddEnvironmentVariables();
                    IConfigurationRoot config = builder.Build();
                    // Throws if the "Settings" section is absent.
                    appConfig = config.GetRequiredSection("Settings").Get<AppConfig>();

                    // Runs before the context is created, so googleConfig is set before anything
                    // the context starts can read it.
                    InitCloudConfig();


                    appContext = new CustomApplicationContext();
                    Application.Run(appContext);
                }
            }
        }

        private static void InitCloudConfig()
        {
            googleConfig = DALRITRO.Helpers.AppShared.ReadJsonFromFile<CloudConfig>(CloudConfigPath).Google;
        }
    }
}

using System;
using System.IO;
using System.Windows;
using log4net.Config;

namespace DorriRa
{
    /// <summary>
    /// Configures log4net from log4net.config beside the program, then StartupUri opens the
    /// wizard.
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            XmlConfigurator.Configure(new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log4net.config")));
        }
    }
}

/*
 * Adds TLS 1.2 to the enabled ServicePointManager protocols before the application starts up.
 */
using System.Windows;
using System.Net;

namespace ProdigyLauncher;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        base.OnStartup(e);
    }
}

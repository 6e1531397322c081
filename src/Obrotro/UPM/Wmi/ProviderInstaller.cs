/*
 * Lets installer tooling register this assembly's WMI schema through the default management
 * installer.
 */
using System.ComponentModel;
using System.Management.Instrumentation;

namespace Obrotro.UPM.Wmi
{
    [RunInstaller(true)]
    public class ProviderInstaller : DefaultManagementInstaller
    {
    }
}

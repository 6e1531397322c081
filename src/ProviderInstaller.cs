/*
 * Installer tools pick this up to register the assembly's WMI schema.
 */
using System.Management.Instrumentation;

[System.ComponentModel.RunInstaller(true)]
public class ProviderInstaller : DefaultManagementInstaller
{
    public ProviderInstaller()
        : base()
    { }
}

using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

namespace RENROVEL.InstallerHelper.Example
{
    /// <summary>
    /// Does Windows Installer's part for the helper's custom action, and no more: loads the helper assembly
    /// from args[0], creates each [RunInstaller(true)] installer in it, sets its Context from the other
    /// arguments (/targetdir=...) and calls Install.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            foreach (Type type in Assembly.LoadFrom(args[0]).GetTypes())
            {
                RunInstallerAttribute runInstaller = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                if (runInstaller == null || !runInstaller.RunInstaller)
                    continue;
                Installer installer = (Installer)Activator.CreateInstance(type);
                installer.Context = new InstallContext(null, args.Skip(1).ToArray());
                installer.Install(new Hashtable());
            }
        }
    }
}

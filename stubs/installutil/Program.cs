// Stand-in for the uninstall step of InstallUtil, the one thing that Mono's installutil gets wrong (with /u it
// calls Install): installutil.exe /u <assembly> creates each public [RunInstaller(true)] Installer of the
// assembly and calls its Uninstall with a new state dictionary.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;

namespace installutil
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2 || args[0] != "/u")
            {
                Console.WriteLine("usage: installutil.exe /u <assembly>");
                return 1;
            }
            foreach (Type type in Assembly.LoadFrom(args[1]).GetExportedTypes())
            {
                RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                if (run != null && run.RunInstaller && typeof(Installer).IsAssignableFrom(type))
                {
                    Console.WriteLine("Uninstall: " + type.FullName);
                    ((Installer)Activator.CreateInstance(type)).Uninstall(new Hashtable());
                }
            }
            return 0;
        }
    }
}

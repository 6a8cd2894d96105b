// Stand-in for Windows Installer's msiexec.exe: it prints the request it got (the action and product code,
// and the UI flag) and exits 0. It removes nothing. EvlaBex starts it as \msiexec.exe: under Mono, copy
// msiexec.exe to the root of the file system.
using System;

namespace msiexec
{
    class Program
    {
        static int Main(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "/x" && i + 1 < args.Length)
                {
                    Console.WriteLine("msiexec stand-in: /x " + args[++i] + ": uninstall the product");
                }
                else if (args[i].StartsWith("/q"))
                {
                    Console.WriteLine("msiexec stand-in: " + args[i] + ": user interface level " + args[i].Substring(2));
                }
                else
                {
                    Console.WriteLine("msiexec stand-in: " + args[i] + ": not known here");
                }
            }
            return 0;
        }
    }
}

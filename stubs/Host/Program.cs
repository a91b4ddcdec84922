// A stand-in for the Windows programs that load Volcano.dll, for running it under Mono:
// "install" and "uninstall" take InstallUtil's part, "click" takes Internet Explorer's.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Microsoft.Win32;
using MirrorExtension;

namespace Host
{
    public class Browser
    {
        public int Navigations;

        public void Navigate(string url)
        {
            Console.WriteLine("navigate: " + url);
            Navigations++;
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            if (args[0] == "click")
            {
                Click();
                return;
            }

            string path = Path.GetFullPath(args[1]);
            Assembly assembly = Assembly.LoadFrom(path);
            foreach (Type type in assembly.GetExportedTypes())
            {
                if (!typeof(Installer).IsAssignableFrom(type) || !RunInstallerAttribute.Yes.Equals(Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute))))
                {
                    continue;
                }

                Installer installer = (Installer)Activator.CreateInstance(type);
                installer.Context = new InstallContext();
                installer.Context.Parameters["assemblypath"] = path.Replace('/', '\\');
                Hashtable state = new Hashtable();
                if (args[0] == "install")
                {
                    installer.Install(state);
                    using (FileStream file = File.Create(Path.ChangeExtension(path, ".InstallState")))
                    {
                        new BinaryFormatter().Serialize(file, state);
                    }
                    // What .NET's Installer.Commit does; Mono's leaves it out.
                    typeof(Installer).GetMethod("OnCommitting", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(installer, new object[] { state });
                }
                else
                {
                    installer.Uninstall(state);
                }
            }
        }

        static void Click()
        {
            RegistryKey extensions = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Internet Explorer\\Extensions");
            if (extensions == null || extensions.SubKeyCount == 0)
            {
                Console.WriteLine("No button is installed.");
                return;
            }

            foreach (string name in extensions.GetSubKeyNames())
            {
                RegistryKey entry = extensions.OpenSubKey(name);
                RegistryKey server = Registry.ClassesRoot.OpenSubKey("CLSID\\" + entry.GetValue("ClsidExtension") + "\\InprocServer32");
                object button = Assembly.LoadFrom(new Uri((string)server.GetValue("CodeBase")).LocalPath).CreateInstance((string)server.GetValue("Class"));

                Browser browser = new Browser();
                ((IObjectWithSite)button).SetSite(browser);
                OLECMD command = new OLECMD();
                ((IOleCommandTarget)button).QueryStatus(IntPtr.Zero, 1, ref command, IntPtr.Zero);
                Console.WriteLine("button: " + entry.GetValue("ButtonText") + ((command.cmdf & 2) != 0 ? " (enabled)" : " (disabled)"));

                ((IOleCommandTarget)button).Exec(IntPtr.Zero, 0, 0, IntPtr.Zero, IntPtr.Zero);
                for (int waited = 0; waited < 300 && browser.Navigations < 2; waited++)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using MirrorExtension;
using Volcano;
using Xunit;

namespace Volcano.Tests
{
    public class TestBrowser
    {
        public List<string> Addresses = new List<string>();

        public void Navigate(string url)
        {
            lock (Addresses)
            {
                Addresses.Add(url);
            }
        }
    }

    public class VolcanoTests
    {
        static readonly string Folder = Path.GetDirectoryName(typeof(VolcanoExtension).Assembly.Location);

        static string FreeAddress()
        {
            TcpListener port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string address = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            return address;
        }

        /// <summary>
        /// Clicks the button as the browser does and returns the browser's two navigations.
        /// </summary>
        static List<string> Click(params string[] mirrors)
        {
            File.WriteAllLines(Path.Combine(Folder, "mirrors.txt"), mirrors);
            TestBrowser browser = new TestBrowser();
            object button = new VolcanoExtension();
            ((IObjectWithSite)button).SetSite(browser);
            Assert.Equal(0, ((IOleCommandTarget)button).Exec(IntPtr.Zero, 0, 0, IntPtr.Zero, IntPtr.Zero));
            for (int waited = 0; waited < 300 && browser.Addresses.Count < 2; waited++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(2, browser.Addresses.Count);
            return browser.Addresses;
        }

        [Fact]
        public void ClickShowsTheLoadingPageThenGoesToTheFirstMirrorThatAnswers()
        {
            string live = FreeAddress();
            using (HttpListener mirror = new HttpListener())
            {
                mirror.Prefixes.Add(live);
                mirror.Start();
                mirror.BeginGetContext(result => mirror.EndGetContext(result).Response.Close(), null);

                List<string> addresses = Click(FreeAddress(), String.Empty, live);

                string page = File.ReadAllText(new Uri(addresses[0]).LocalPath);
                Assert.Contains("Please, wait...", page);
                Assert.Contains(new Uri(Path.Combine(Folder, "volcano_logotype.png")).AbsoluteUri, page);
                Assert.Contains("<style>" + new VolcanoProjectDefinition().CSSText + "</style>", page);
                Assert.Equal(live, addresses[1]);
            }
        }

        [Fact]
        public void ClickShowsTheNotAvailablePageWhenNoMirrorAnswers()
        {
            List<string> addresses = Click(FreeAddress());

            Assert.Equal(addresses[0], addresses[1]);
            Assert.Contains("Sorry...", File.ReadAllText(new Uri(addresses[1]).LocalPath));
        }

        [Fact]
        public void QueryStatusEnablesTheButtonAndGetSiteGivesTheBrowser()
        {
            object button = new VolcanoExtension();
            OLECMD command = new OLECMD();
            Assert.Equal(0, ((IOleCommandTarget)button).QueryStatus(IntPtr.Zero, 1, ref command, IntPtr.Zero));
            Assert.Equal(3u, command.cmdf);

            Guid unknown = new Guid("00000000-0000-0000-C000-000000000046");
            IntPtr site;
            Assert.NotEqual(0, ((IObjectWithSite)button).GetSite(ref unknown, out site));
            Assert.Equal(IntPtr.Zero, site);

            TestBrowser browser = new TestBrowser();
            ((IObjectWithSite)button).SetSite(browser);
            Assert.Equal(0, ((IObjectWithSite)button).GetSite(ref unknown, out site));
            Assert.Same(browser, Marshal.GetObjectForIUnknown(site));
            Marshal.Release(site);
        }

        [Fact]
        public void InstallWritesTheButtonEntryAndUninstallRemovesIt()
        {
            string assemblyPath = typeof(VolcanoExtension).Assembly.Location;
            string clsid = typeof(VolcanoExtension).GUID.ToString("B");
            string entryName = "Software\\Microsoft\\Internet Explorer\\Extensions\\" + clsid;
            VolcanoInstaller installer = new VolcanoInstaller();
            installer.Context = new InstallContext();
            installer.Context.Parameters["assemblypath"] = assemblyPath.Replace('/', '\\');

            installer.Install(new Hashtable());
            installer.Install(new Hashtable());
            using (RegistryKey entry = Registry.LocalMachine.OpenSubKey(entryName))
            {
                Assert.Equal("Volcano Online", entry.GetValue("ButtonText"));
                Assert.Equal("{1FBA04EE-3024-11d2-8F1F-0000F87ABD16}", entry.GetValue("CLSID"));
                Assert.Equal(clsid, entry.GetValue("ClsidExtension"));
                Assert.Equal(Path.Combine(Folder, "icon.ico"), entry.GetValue("Icon"));
            }
            Assert.Equal(typeof(VolcanoExtension).Assembly.CodeBase, Registry.ClassesRoot.OpenSubKey("CLSID\\" + clsid + "\\InprocServer32").GetValue("CodeBase"));

            string statePath = Path.Combine(Folder, "Volcano.InstallState");
            File.WriteAllText(statePath, String.Empty);
            typeof(Installer).GetMethod("OnCommitting", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(installer, new object[] { new Hashtable() });
            Assert.False(File.Exists(statePath));

            installer.Uninstall(new Hashtable());
            installer.Uninstall(new Hashtable());
            Assert.Null(Registry.LocalMachine.OpenSubKey(entryName));
            Assert.Null(Registry.ClassesRoot.OpenSubKey("CLSID\\" + clsid));
        }
    }
}

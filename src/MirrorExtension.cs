using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace MirrorExtension
{
    public interface IProjectDefinition
    {
        string ProjectName { get; }
        string CSSText { get; }
        string LoadingPageContentFormat { get; }
        string NotAvailablePageContentFormat { get; }
        string LogotypeFileName { get; }
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("FC4801A3-2BA9-11CF-A229-00AA003D7352")]
    public interface IObjectWithSite
    {
        [PreserveSig]
        int SetSite([MarshalAs(UnmanagedType.IUnknown)] object site);

        [PreserveSig]
        int GetSite(ref Guid guid, out IntPtr ppvSite);
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct OLECMD
    {
        public uint cmdID;
        public uint cmdf;
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("B722BCCB-4E68-101B-A2BC-00AA00404770")]
    public interface IOleCommandTarget
    {
        [PreserveSig]
        int QueryStatus(IntPtr pguidCmdGroup, uint cCmds, ref OLECMD prgCmds, IntPtr pCmdText);

        [PreserveSig]
        int Exec(IntPtr pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut);
    }

    /// <summary>
    /// The redirect component: on a click it shows the loading page, then sends the browser to
    /// the first mirror in mirrors.txt that answers, or shows the not-available page.
    /// </summary>
    public class IEExtension
    {
        const int S_OK = 0;
        const int E_FAIL = unchecked((int)0x80004005);
        const uint OLECMDF_SUPPORTED = 1;
        const uint OLECMDF_ENABLED = 2;

        IProjectDefinition project;
        string folder;
        object site;

        public IEExtension(IProjectDefinition project, string folder)
        {
            this.project = project;
            this.folder = folder;
        }

        public int SetSite(object site)
        {
            this.site = site;
            return S_OK;
        }

        public int GetSite(ref Guid guid, out IntPtr ppvSite)
        {
            ppvSite = IntPtr.Zero;
            if (site == null)
            {
                return E_FAIL;
            }

            IntPtr unknown = Marshal.GetIUnknownForObject(site);
            int result = Marshal.QueryInterface(unknown, ref guid, out ppvSite);
            Marshal.Release(unknown);
            return result;
        }

        public int QueryStatus(IntPtr pguidCmdGroup, uint cCmds, ref OLECMD prgCmds, IntPtr pCmdText)
        {
            prgCmds.cmdf = OLECMDF_SUPPORTED | OLECMDF_ENABLED;
            return S_OK;
        }

        public int Exec(IntPtr pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            ShowPage(project.LoadingPageContentFormat);
            // The mirrors are tried on a background thread so that the browser can draw the
            // loading page meanwhile.
            new Thread(Redirect) { IsBackground = true }.Start();
            return S_OK;
        }

        void Redirect()
        {
            foreach (string mirror in File.ReadAllLines(Path.Combine(folder, "mirrors.txt")))
            {
                if (mirror.Trim().Length == 0)
                {
                    continue;
                }

                try
                {
                    WebRequest.Create(mirror).GetResponse().Close();
                    Navigate(mirror);
                    return;
                }
                catch (WebException)
                {
                }
            }

            ShowPage(project.NotAvailablePageContentFormat);
        }

        void ShowPage(string format)
        {
            string page = String.Format(format, FileUri(project.LogotypeFileName), FileUri("loader.gif"));
            page = page.Replace("</head>", "<style>" + project.CSSText + "</style></head>");

            string path = Path.Combine(Path.GetTempPath(), project.ProjectName + ".html");
            File.WriteAllText(path, page, Encoding.UTF8);
            Navigate(new Uri(path).AbsoluteUri);
        }

        string FileUri(string fileName)
        {
            return new Uri(Path.Combine(folder, fileName)).AbsoluteUri;
        }

        void Navigate(string url)
        {
            ((dynamic)site).Navigate(url);
        }
    }
}

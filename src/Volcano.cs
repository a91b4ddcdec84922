using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Reflection;
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.ComponentModel;
using MirrorExtension;

namespace Volcano
{
    [RunInstaller(true)]
    public class VolcanoInstaller : Installer
    {
        private System.ComponentModel.IContainer components = null;

        public VolcanoInstaller()
        {
            InitializeComponent();

        }

        /// <summary>
        /// This runs at commit, after Install has succeeded.
        /// </summary>
        protected override void OnCommitting(System.Collections.IDictionary savedState)
        {
            String assemblypath = String.Empty;
            assemblypath = this.Context.Parameters["assemblypath"];
            // This strips the file name and keeps the folder of the installed assembly, e.g.
            // C:\App\Volcano.dll becomes C:\App.
            assemblypath = assemblypath.Substring(0, assemblypath.LastIndexOf('\\'));

            // This removes the saved installer state file kept beside the assembly. File.Delete
            // does nothing if the file is absent.
            File.Delete(Path.Combine(assemblypath, "Volcano.InstallState"));

            base.OnCommitting(savedState);
        }

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            // The base call runs first so that a COM registration failure throws InstallException
            // after the standard install steps, which makes the installer roll back.
            base.Install(stateSaver);

            RegistrationServices rs = new RegistrationServices();
            // SetCodeBase records the assembly's file path in the COM registration, so COM can
            // load it from the install folder. It also invokes the ComRegisterFunction, Register,
            // which writes the browser button entry.
            if (!rs.RegisterAssembly(GetType().Assembly, AssemblyRegistrationFlags.SetCodeBase))
            {
                throw new InstallException("Failed To Register for COM");
            }
        }

        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            // Unregistering also runs Unregister, which removes the browser button entry. A
            // failure throws and aborts the uninstall.
            base.Uninstall(savedState);

            RegistrationServices rs = new RegistrationServices();
            if (!rs.UnregisterAssembly(GetType().Assembly))
            {
                throw new InstallException("Failed To Unregister for COM");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        #region Component Designer generated code

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }

        #endregion
    }

    public class VolcanoProjectDefinition : IProjectDefinition
    {
        public string ProjectName
        {
            get { return "Volcano"; }
        }

        /// <summary>
        /// This is static because the static Register method reads it without an instance.
        /// </summary>
        public static string ButtonTitle
        {
            get { return "Volcano Online"; }
        }

        public string CSSText
        {
            get
            {
                return @"html,body{background: #000; width:100%; height:100%; margin:0; padding:0;font-family: Tahoma;}
.wrapper_search{position: absolute;left: 0;top: 25%;bottom: 0;right: 0;}
.wrapper_search .wrapper_align{width: 730px;margin: auto;}
.wrapper_search .gridBlock{}
.wrapper_search .logo{float: left;width: 315px;}
.wrapper_search .searchform{float: left;width: 400px;border: 2px solid #00BFFF;border-radius: 15px;box-shadow: 0px 0px 10px 4px #044BD0;margin-top: 50px;margin-left: 9px;background: #000;}
.wrapper_search .searchText{color: #fff;font-size: 19px;text-align: center;padding: 48px 30px 5px 30px;}
.wrapper_search .loader{text-align: center;padding-top: 24px;padding-bottom: 25px;}
.wrapper_search .copyright{float: left; width: 100%;color: #fff;font-size: 10px;text-align: center;margin-top: 4%;}";
            }
        }

        /// <summary>
        /// {0} is the logotype image source and {1} is the loader image source. Any literal brace
        /// added to this text would need doubling if it passes through string.Format.
        /// </summary>
        public string LoadingPageContentFormat
        {
            get
            {
                return
@"<!DOCTYPE html>
<html lang=""en"">
	<head>
		<title>Please, wait...</title>
	</head>
	<body>
		<div class=""no-js"">
        <script type=""text/javascript"">
                document.body.className = document.body.className
                                .replace('no-js', 'js');
        </script>
        <div class=""wrapper_search"">
                <div class=""wrapper_align"">
                        <div class=""gridBlock"">
                                <div class=""logo"">
                                        <a href=""""><img src=""{0}"" alt=""""
                                                title="""" /></a>
                                </div>
                                <div class=""searchform"">
                                        <div class=""searchText"">
                                                Загрузка... <br />Пожалуйста, подождите
                                                <div class=""loader"">
                                                        <img src=""{1}"" alt="""" title="""" />
                                                </div>
                                        </div>
                                </div>
                                <div class=""copyright"">Copyright 2009 - 2013, игровой клуб
                                        «Комета» игровые автоматы онлайн - все права защищены. «Комета»
                                        является зарегистрированной торговой маркой. Программное
                                        обеспечение разработано компанией Northwind Group. Мы готовы
                                        ответить на Ваши вопросы по телефонам: +7-000-000-0001,
                                        +38-000-000-0002, Вы также можете воспользоваться помощью в онлайн
                                        режиме.</div>
                        </div>
                </div>
        </div>
</div>
	</body>
</html>";
            }
        }

        /// <summary>
        /// Only {0}, the logotype image source, is used here. The loader div is left empty on
        /// purpose for this page.
        /// </summary>
        public string NotAvailablePageContentFormat
        {
            get
            {
                return
@"<!DOCTYPE html>
<html lang=""en"">
	<head>
		<title>Sorry...</title>
	</head>
	<body>
		<div class=""no-js"">
        <script type=""text/javascript"">
                document.body.className = document.body.className
                                .replace('no-js', 'js');
        </script>
        <div class=""wrapper_search"">
                <div class=""wrapper_align"">
                        <div class=""gridBlock"">
                                <div class=""logo"">
                                        <a href=""""><img src=""{0}"" alt=""""
                                                title="""" /></a>
                                </div>
                                <div class=""searchform"">
                                        <div class=""searchText"">
                                                Извините, сайт временно недоступен.                                                
												<br/>
												<div class=""loader""></div>
                                        </div>
                                </div>
                                <div class=""copyright"">Copyright 2009 - 2013, игровой клуб
                                        «Комета» игровые автоматы онлайн - все права защищены. «Комета»
                                        является зарегистрированной торговой маркой. Программное
                                        обеспечение разработано компанией Northwind Group. Мы готовы
                                        ответить на Ваши вопросы по телефонам: +7-000-000-0001,
                                        +38-000-000-0002, Вы также можете воспользоваться помощью в онлайн
                                        режиме.</div>
                        </div>
                </div>
        </div>
</div>
	</body>
</html>
";
            }
        }

        public string LogotypeFileName
        {
            get { return "volcano_logotype.png"; }
        }
    }

    /// <summary>
    /// This GUID is the CLSID that Register writes as ClsidExtension, so changing it leaves any
    /// previously written Extensions entry pointing at a class that no longer exists.
    /// </summary>
    [ComVisible(true), ProgId("Volcano"), ClassInterface(ClassInterfaceType.None), Guid("49A40BD0-8F7D-4C89-B622-28F77A6351C5")]
    public class VolcanoExtension : IObjectWithSite, IOleCommandTarget
    {
        IEExtension redirector;

        public VolcanoExtension()
        {
            Assembly extensionAssembly = Assembly.GetExecutingAssembly();
            // The redirect component receives the folder the assembly was loaded from, so assets
            // such as the logotype file are looked up next to the DLL.
            redirector = new IEExtension(new VolcanoProjectDefinition(), System.IO.Path.GetDirectoryName(extensionAssembly.Location));
        }

        /// <summary>
        /// All COM calls from the browser are forwarded unchanged to the shared redirector,
        /// including its HRESULTs.
        /// </summary>
        int IObjectWithSite.SetSite(object site)
        {
            return redirector.SetSite(site);
        }

        int IObjectWithSite.GetSite(ref Guid guid, out IntPtr ppvSite)
        {
            return redirector.GetSite(ref guid, out ppvSite);
        }

        int IOleCommandTarget.QueryStatus(IntPtr pguidCmdGroup, uint cCmds, ref OLECMD prgCmds, IntPtr pCmdText)
        {
            return redirector.QueryStatus(pguidCmdGroup, cCmds, ref prgCmds, pCmdText);
        }

        int IOleCommandTarget.Exec(IntPtr pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            return redirector.Exec(pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
        }

        [ComRegisterFunction]
        public static void Register(Type type)
        {
            // The "B" format gives the braced form, e.g. {49A40BD0-8F7D-4C89-B622-28F77A6351C5},
            // which is how the subkey and ClsidExtension are written.
            string clsid = type.GUID.ToString("B");

            RegistryKey extKey = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Internet Explorer\\Extensions", true);
            // The Extensions key is created when absent, so registration also works on a machine
            // with no extensions registered yet.
            if (extKey == null)
            {
                extKey = Registry.LocalMachine.CreateSubKey("Software\\Microsoft\\Internet Explorer\\Extensions");
            }

            // The existing entry is reused, so re-registering overwrites the values instead of
            // failing.
            RegistryKey extInfo = extKey.OpenSubKey(clsid, true);

            if (extInfo == null)
            {
                extInfo = extKey.CreateSubKey(clsid);
            }

            extInfo.SetValue("ButtonText", VolcanoProjectDefinition.ButtonTitle);
            // This fixed CLSID tells Internet Explorer that the button runs a COM object, namely
            // the one named in ClsidExtension, rather than a script or executable.
            extInfo.SetValue("CLSID", "{1FBA04EE-3024-11d2-8F1F-0000F87ABD16}");
            extInfo.SetValue("ClsidExtension", clsid);

            Assembly extensionAssembly = Assembly.GetExecutingAssembly();

            string assemblyPath = System.IO.Path.GetDirectoryName(extensionAssembly.Location);

            // The normal and hover icons share icon.ico, which must sit beside the assembly.
            extInfo.SetValue("Icon", Path.Combine(assemblyPath, "icon.ico"));
            extInfo.SetValue("HotIcon", Path.Combine(assemblyPath, "icon.ico"));

            // "Yes" makes the button appear on the toolbar without the user adding it.
            extInfo.SetValue("Default Visible", "Yes");
            extInfo.SetValue("MenuText", VolcanoProjectDefinition.ButtonTitle);
            extInfo.SetValue("ToolTip", VolcanoProjectDefinition.ButtonTitle);

            extKey.Close();
            extInfo.Close();
        }

        [ComUnregisterFunction]
        public static void Unregister(Type type)
        {
            RegistryKey extKey = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Internet Explorer\\Extensions", true);

            if (extKey != null)
            {
                // Passing false means a missing entry is not an error, so unregistering twice or
                // after a partial install succeeds.
                extKey.DeleteSubKey(type.GUID.ToString("B"), false);
            }
        }
    }
}

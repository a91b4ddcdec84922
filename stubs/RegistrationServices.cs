// A stand-in for Windows' COM registration, compiled into Volcano.dll off Windows only, where
// Mono's RegistrationServices throws NotImplementedException. It writes each exported class's
// InprocServer32 key under HKEY_CLASSES_ROOT\CLSID and calls its ComRegisterFunction, and the
// reverse for UnregisterAssembly.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace System.Runtime.InteropServices
{
    public class RegistrationServices
    {
        public bool RegisterAssembly(Assembly assembly, AssemblyRegistrationFlags flags)
        {
            List<Type> types = ComClasses(assembly);
            foreach (Type type in types)
            {
                using (RegistryKey server = Registry.ClassesRoot.CreateSubKey("CLSID\\" + type.GUID.ToString("B") + "\\InprocServer32"))
                {
                    server.SetValue(String.Empty, "mscoree.dll");
                    server.SetValue("Class", type.FullName);
                    server.SetValue("Assembly", assembly.FullName);
                    if ((flags & AssemblyRegistrationFlags.SetCodeBase) != 0)
                    {
                        server.SetValue("CodeBase", assembly.CodeBase);
                    }
                }
                InvokeMarked(type, typeof(ComRegisterFunctionAttribute));
            }
            return types.Count > 0;
        }

        public bool UnregisterAssembly(Assembly assembly)
        {
            List<Type> types = ComClasses(assembly);
            foreach (Type type in types)
            {
                InvokeMarked(type, typeof(ComUnregisterFunctionAttribute));
                Registry.ClassesRoot.DeleteSubKeyTree("CLSID\\" + type.GUID.ToString("B"), false);
            }
            return types.Count > 0;
        }

        static List<Type> ComClasses(Assembly assembly)
        {
            return assembly.GetExportedTypes().Where(type => type.IsClass && type.IsDefined(typeof(GuidAttribute), false)).ToList();
        }

        static void InvokeMarked(Type type, Type attribute)
        {
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            {
                if (method.IsDefined(attribute, false))
                {
                    method.Invoke(null, new object[] { type });
                }
            }
        }
    }
}

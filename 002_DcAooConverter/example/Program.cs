/*
 * Acts as a command-line host for DcAooConverter.AooConverter. "register" and "unregister" write
 * or remove the class's registry entries around the class's own Register and Unregister calls. Any
 * other call converts args[0] into args[1] through Save, with an optional document type name. The
 * exit code is 0 on success and 1 on wrong usage or on any exception, whose message goes to
 * standard error.
 */
using System;
using Microsoft.Win32;

namespace DcAooConverter.Example
{
    /// <summary>
    /// Does the COM host's part for DcAooConverter.AooConverter, as there is no COM here: regasm's
    /// class key and register functions, and a client that creates the class and calls Save.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Type type = typeof(AooConverter);
            // The braced GUID form is the key name that both register and unregister use.
            string registryPathClsid = @"CLSID\" + type.GUID.ToString("B");
            if (args.Length == 1 && args[0] == "register")
            {
                using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(registryPathClsid))
                {
                    key.SetValue("", type.FullName);
                }
                // The key is created first, and Register runs after it. HostTests finds an AppID
                // value under this key that Main itself never writes.
                AooConverter.Register(type);
                return 0;
            }
            if (args.Length == 1 && args[0] == "unregister")
            {
                AooConverter.Unregister(type);
                // The false argument lets unregister run even when the key is already gone.
                Registry.ClassesRoot.DeleteSubKeyTree(registryPathClsid, false);
                return 0;
            }
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: register | unregister | <fileName> <output> [AOODT_Auto|AOODT_Document|AOODT_Table|AOODT_Presentation]");
                return 1;
            }

            try
            {
                // Enum.Parse throws on a name outside the enum. That exception is caught below and
                // gives exit code 1.
                TAooDocumentType documentType = args.Length > 2
                                                    ? (TAooDocumentType)Enum.Parse(typeof(TAooDocumentType), args[2])
                                                    : TAooDocumentType.AOODT_Auto;
                new AooConverter().Save(args[0], args[1], documentType);
                return 0;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception.Message);
                return 1;
            }
        }
    }
}

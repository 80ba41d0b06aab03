using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Permissions;
using System.Security.Cryptography.X509Certificates;

/// <summary>
/// utility to install/uninstall inf packages to the Vista driver cache
/// </summary>

namespace infcopy_vista
{
    /// <summary>
    /// Installs or uninstalls an OEM .inf in the driver store. On install, it records the published
    /// name and the source directory under HKLM, keyed by the .inf base name, so that a later
    /// uninstall can find both from the base name alone.
    /// </summary>
    class Program
    {
        internal enum OemCopyStyle
        {
            SP_COPY_DELETESOURCE = 0x0000001,       // delete source file on successful copy
            SP_COPY_REPLACEONLY = 0x0000002,        // copy only if target file already present
            SP_COPY_NEWER = 0x0000004,              // copy only if source newer than or same as target
            /// <summary>
            /// This has the same value as SP_COPY_NEWER, so both names denote one flag.
            /// </summary>
            SP_COPY_NEWER_OR_SAME = 0x0000004,      // copy only if source newer than or same as target
            SP_COPY_NOOVERWRITE = 0x0000008,        // copy only if target doesn't exist
            SP_COPY_NODECOMP = 0x0000010,           // don't decompress source file while copying
            SP_COPY_LANGUAGEAWARE = 0x0000020,      // don't overwrite file of different language
            SP_COPY_SOURCE_ABSOLUTE = 0x0000040,    // SourceFile is a full source path
            SP_COPY_SOURCEPATH_ABSOLUTE = 0x0000080,// SourcePathRoot is the full path
            SP_COPY_IN_USE_NEEDS_REBOOT = 0x0000100,// System needs reboot if file in use
            SP_COPY_FORCE_IN_USE = 0x0000200,       // Overwrite file in use.
            SP_COPY_NOSKIP = 0x0000400,             // User can't skip file
            SP_FLAG_CABINETCONTINUATION = 0x0000800,// used with SP_COPY_NOSKIP
            SP_COPY_FORCE_NOOVERWRITE = 0x0001000,  // like NOOVERWRITE, but no callback notification
            SP_COPY_FORCE_NEWER = 0x0002000,        // like NEWER, but no callback notification
            SP_COPY_WARNIFSKIP = 0x0004000,         // system critical file: warn if user tries to skip
            SP_COPY_NOBROWSE = 0x0008000,           // browse dlg does not allow directory browsing
            SP_COPY_NEWER_ONLY = 0x0010000,         // copy only if source file newer than target
            SP_COPY_SOURCE_SIS_MASTER = 0x0020000,  // source is SIS Common Store File Master
            SP_COPY_OEMINF_CATALOG_ONLY = 0x0040000,// Copy only INF and Catalog
            SP_COPY_REPLACE_BOOT_FILE = 0x0080000,  // file might be replaced on reboot.
            SP_COPY_NOPRUNE = 0x0100000             // protect inf from being pruned
        }

        internal enum OemSourceMediaType
        {
            SPOST_NONE = 0,         // not OEM source media
            SPOST_PATH = 1,         // OemSourceMediaLocation is path
            SPOST_URL = 2,          // OemSourceMediaLocation is URL
            SPOST_MAX = 3
        }

        /// <summary>
        /// This is passed to SetupUninstallOEMInf so that the package is removed even if a device
        /// still uses it.
        /// </summary>
        internal static int SUOI_FORCEDELETE = 0x0001;
        /// <summary>
        /// Win32 error code. A failure with this code still gives exit status 0.
        /// </summary>
        private static int ERROR_FILE_EXISTS = 80;
        internal static int MAX_PATH = 260;
        private static string LPSZ_DRIVER_KEYNAME = "Software\\Slacker\\Driver";
        private static string LPSZ_DRIVERDIR_KEYNAME = "Software\\Slacker\\DriverDir";

        #region Win32Wrappers
        // wrapping rules defined in msdn
        // http://www.pinvoke.net/default.aspx/Enums/SP_COPY.html
        // http://www.pinvoke.net/default.aspx/setupapi/SetupCopyOEMInf.html
        // http://www.pinvoke.net/default.aspx/setupapi/SetupUninstallOEMInf.html

        [System.Runtime.InteropServices.DllImport("setupapi.dll")]
        public static extern bool SetupCopyOEMInf(
                [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string SourceInfFileName,
                [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string OEMSourceMediaLocation, 
                OemSourceMediaType OEMSourceMediaType, 
                OemCopyStyle CopyStyle, 
                [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]System.Text.StringBuilder DestinationInfFileName, 
                int DestinationInfFileNameSize, 
                ref int RequiredSize, 
                IntPtr DestinationInfFileNameComponent
            );

        [System.Runtime.InteropServices.DllImport("setupapi.dll")]
        public static extern bool SetupUninstallOEMInf(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string InfFileName, 
            int flags, 
            IntPtr reserved
            );

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        public static extern int GetLastError();
        #endregion Win32Wrappers

        // X.509 stuff

        /// <summary>
        /// registers (or unregisters) a certificate
        /// </summary>
        [StorePermission(SecurityAction.Demand, AddToStore = true, RemoveFromStore = true)]
        private static void RegisterCertificate(X509Store pStore3, string lpszCertificatePath, bool fAdd)
        {
            // Nothing is done for a null store or an empty path, so callers get no error for
            // missing input.
            if (pStore3 == null || lpszCertificatePath == null || lpszCertificatePath.Length == 0)
            {
                // easy part: just parameter checking
                return;
            }

            X509Certificate2 pCertificate = new X509Certificate2(lpszCertificatePath);
            if (fAdd)
            {
                pStore3.Add(pCertificate);
            }
            else
            {
                pStore3.Remove(pCertificate);
            }
        }

        /// <summary>
        /// registers all certificates in a give directory
        /// </summary>
        private static void RegisterCertificates(X509Store pStore3, string lpszDirectory, bool fAdd)
        {
            // A null or empty directory is a silent no-op, as is a null store.
            if (pStore3 == null || lpszDirectory == null || lpszDirectory.Length == 0)
            {
                // easy part: just parameter checking
                return;
            }

            // get all the CER files in this directory
            DirectoryInfo directory = new DirectoryInfo(lpszDirectory);
            // Only the top level of the directory is searched, not subdirectories.
            FileInfo[] certificates = directory.GetFiles("*.cer");
            for (int i = 0; i < certificates.Length; i++)
            {
                RegisterCertificate(pStore3, certificates[i].FullName, fAdd);
            }
        }

        /// <summary>
        /// prints the usage message
        /// </summary>
        private static int usage(string programName)
        {
            Console.Write("\n");
            Console.Write("Incorrect usage\n");
            Console.Write(programName + " [-i] [full path to .inf file]\n");
            Console.Write("\tInstalls the .inf file into the Windows Driver Cache\n");
            Console.Write(programName + " [-u] [full path to .inf file]\n");
            Console.Write("\tUninstalls the .inf file from the Windows Driver Cache\n");
            Console.Write(programName + " -i S:\\software\\data\\SampleUSBEthernet.inf\n");
            Console.Write(programName + " -u S:\\software\\data\\SampleUSBEthernet.inf\n");
            // Every usage path exits with status 1.
            return 1;
        }

        /// <summary>
        /// Installs or uninstalls an OEM .inf file to the windows driver cache
        /// which is local to the machine (not specific to user or roaming profiles)
        /// </summary>
        /// <param name="argv[0]"> -i or -u</param>
        /// <param name="argv[1]">  full path to the oem .inf file</param>
        [RegistryPermission(SecurityAction.Demand, ViewAndModify = "HKEY_LOCAL_MACHINESoftware\\Slacker\\Driver")]
        [RegistryPermission(SecurityAction.Demand, ViewAndModify = "HKEY_LOCAL_MACHINESoftware\\Slacker\\DriverDir")]
        [StorePermission(SecurityAction.Demand, OpenStore = true)]
        private static int Main(string[] argv)
        {
            if (argv.Length < 1)
            {
                String cmd = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                return usage(cmd);
            }

            long err = 0;
            // Only -i, /i, -u and /u are accepted, compared case-sensitively. Anything else prints
            // usage and exits with 1. Arguments after argv[1] are ignored.
            string dashX = argv[0];
            string lpszInfFile = "";
            bool doInstall = false;
            int dwRequiredSize = 0;
            string lpszDestinationFile = "";
            // The capacity must match the DestinationInfFileNameSize passed to SetupCopyOEMInf.
            System.Text.StringBuilder lpszDestinationBuffer = new System.Text.StringBuilder(MAX_PATH);
            string lpszDestinationFilePart = "";
            string lpszDirectory = "";
            string lpszNoExt = "";

            // checking arguments
            if ((0 == String.Compare(dashX, "-i")) || (0 == String.Compare(dashX, "/i")))
            {
                doInstall = true;
                if (argv.Length < 2)
                {
                    String cmd = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                    return usage(cmd);
                }
                lpszInfFile = argv[1];
            }
            else
                if ((0 == String.Compare(dashX, "-u")) || (0 == String.Compare(dashX, "/u")))
                {
                    doInstall = false;
                    if (argv.Length < 2)
                    {
                        String cmd = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                        return usage(cmd);
                    }
                    lpszInfFile = argv[1];
                }
                else
                {
                    String cmd = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                    return usage(cmd);
                }

            // For S:\software\data\SampleUSBEthernet.inf this gives "S:\software\data" and
            // "SampleUSBEthernet". A bare file name gives an empty directory, and no certificates
            // are touched.
            lpszDirectory = Path.GetDirectoryName(lpszInfFile);
            lpszNoExt = Path.GetFileNameWithoutExtension(lpszInfFile);

            // if we are installing then copy the cert to the CA store, else remove it.
            X509Store pStore3 = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            // The local machine Root store must already exist, and opening it read-write requires
            // machine-level rights.
            pStore3.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);

            // remember to notify the command line caller
            // if we can't match the start/stop condition
            bool success = true;

            if (doInstall)
            {
                // Certificates are added before the copy, so they are already in the Root store
                // when SetupCopyOEMInf processes the package.
                RegisterCertificates(pStore3, lpszDirectory, true);
                // SP_COPY_NOOVERWRITE makes an .inf that is already in the store fail with
                // ERROR_FILE_EXISTS. In that case the call still returns the existing published
                // name in the buffer.
                if (!SetupCopyOEMInf(lpszInfFile, lpszDirectory,
                                OemSourceMediaType.SPOST_PATH,
                                OemCopyStyle.SP_COPY_NOOVERWRITE,
                                lpszDestinationBuffer,
                                MAX_PATH,
                                ref dwRequiredSize,
                                IntPtr.Zero))
                {
                    err = GetLastError();
                    success = false;
                }
                // The buffer is read even after a failed copy, so the registry is also updated
                // when the package was already installed. An empty name skips the registry writes.
                lpszDestinationFilePart = Path.GetFileName(lpszDestinationBuffer.ToString());

                if (lpszDestinationFilePart != null && lpszDestinationFilePart.Length > 0)
                {
                    // The key is opened writable and created if absent. The same pattern follows
                    // for the directory key.
                    Microsoft.Win32.RegistryKey driver = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(LPSZ_DRIVER_KEYNAME, true);
                    if (driver == null)
                    {
                        driver = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(LPSZ_DRIVER_KEYNAME);
                    }
                    if (driver != null)
                    {
                        // The value name is the base name and the data is the published file name,
                        // for example "SampleUSBEthernet" = "oem12.inf". Installing another .inf
                        // with the same base name replaces this entry.
                        driver.SetValue(lpszNoExt, lpszDestinationFilePart , Microsoft.Win32.RegistryValueKind.String);
                        driver.Close();
                    }
                    driver = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(LPSZ_DRIVERDIR_KEYNAME, true);
                    if (driver == null)
                    {
                        driver = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(LPSZ_DRIVERDIR_KEYNAME);
                    }
                    if (driver != null)
                    {
                        // The source directory is stored so that uninstall removes the
                        // certificates from the directory that was used at install.
                        driver.SetValue(lpszNoExt, lpszDirectory , Microsoft.Win32.RegistryValueKind.String);
                        driver.Close();
                    }
                }
            }
            else
            {
                // Uninstall uses only the base name of argv[1]. The directory given on the command
                // line is ignored, and the one recorded at install is used instead.
                Microsoft.Win32.RegistryKey driver = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(LPSZ_DRIVER_KEYNAME);
                if (driver == null)
                {
                    success = false;
                }
                else
                {
                    lpszDestinationFile = (string) driver.GetValue(lpszNoExt);
                    if (lpszDestinationFile == null || lpszDestinationFile.Length == 0)
                    {
                        success = false;
                    }
                    // From here on, messages show the published name rather than the path given on
                    // the command line.
                    lpszInfFile = lpszDestinationFile;
                    if (!SetupUninstallOEMInf(lpszDestinationFile, SUOI_FORCEDELETE, IntPtr.Zero))
                    {
                        err = GetLastError();
                        success = false;
                    }
                    driver.Close();
                }
                driver = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(LPSZ_DRIVERDIR_KEYNAME);
                if (driver == null)
                {
                    success = false;
                }
                else
                {
                    lpszDirectory = (string)driver.GetValue(lpszNoExt);
                    if (lpszDirectory == null || lpszDirectory.Length == 0)
                    {
                        success = false;
                    }
                    // Removes the *.cer files found in that directory now, which may differ from
                    // the set that was added.
                    RegisterCertificates(pStore3, lpszDirectory, false);
                    driver.Close();
                }
            }

            pStore3.Close();

            if (success)
            {
                if (doInstall)
                {
                    Console.Write(lpszInfFile + " successfully installed\n");
                }
                else
                {
                    Console.Write(lpszInfFile + " successfully uninstalled\n");
                }
            }
            else
            {
                // err is set only by a failed setup call. For checks that fail before any call, it
                // stays 0 and the generic failure message is printed.
                if (err == ERROR_FILE_EXISTS)
                {
                    if (doInstall)
                    {
                        Console.Write(lpszInfFile + " already installed as " + lpszDestinationFilePart + "\n");
                    }
                    else
                    {
                        Console.Write(lpszInfFile + " already uninstalled as " + lpszDestinationFilePart + "\n");
                    }
                }
                else
                {
                    if (doInstall)
                    {
                        Console.Write(lpszInfFile + " unsuccessfully installed\n");
                    }
                    else
                    {
                        Console.Write(lpszInfFile + " unsuccessfully uninstalled\n");
                    }
                }
            }

            // Exit status is 0 on success or when the package was already present, and 1
            // otherwise.
            return (success || err == ERROR_FILE_EXISTS) ? 0 : 1;
        }
    }
}

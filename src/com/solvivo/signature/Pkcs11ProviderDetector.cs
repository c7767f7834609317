/*
 * Finds a PKCS#11 middleware DLL for signing with a smart card. ResolveLibraryPath either checks a
 * path configured in DSCConfigXML or calls Detect. Detect gathers candidate files from FirmaCerta
 * registry entries, known vendor install folders and the Windows system folders into one ordered
 * list. Duplicates are removed through a shared, case-insensitive set of normalized paths.
 * Validate then records on each Pkcs11ProviderInfo whether the file exists, whether its PE machine
 * type matches the running process, and whether GemBox can load it and see a token, without
 * throwing. The order of candidates matters, because ResolveLibraryPath picks the first acceptable
 * entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GemBox.Pdf;
using GemBox.Pdf.Security;
using ValreVik.config;
using Microsoft.Win32;

namespace com.solvivo.signature
{
    static class Pkcs11ProviderDetector
    {
        const string GEMBOX_LICENSE = "YOUR-GEMBOX-PDF-LICENSE-KEY";
        /// <summary>
        /// These file names are probed directly in every searched directory, and also searched
        /// recursively under each vendor root.
        /// </summary>
        static readonly string[] ModuleNames = new[]
        {
            "bit4xpki.dll",
            "bit4ipki.dll",
            "stPKCS11.dll",
            "inp11lib.dll"
        };

        /// <summary>
        /// In manual mode the configured path must exist and match the process bitness, and each
        /// check fails with its own exception type. In automatic mode the result comes from a
        /// validated Detect run.
        /// </summary>
        public static string ResolveLibraryPath()
        {
            var config = DSCConfigXML.Instance;
            if (!config.Pkcs11Automatic)
            {
                var custom = Normalize(config.Pkcs11LibraryPath);
                if (string.IsNullOrWhiteSpace(custom)) throw new FileNotFoundException("No custom PKCS#11 library has been configured.");
                if (!File.Exists(custom)) throw new FileNotFoundException("The configured PKCS#11 library was not found.", custom);
                if (!IsCompatibleArchitecture(custom)) throw new BadImageFormatException("The configured PKCS#11 library is not compatible with the application architecture.", custom);
                return custom;
            }

            // With validate true, every candidate module is loaded once to see whether a token is
            // present.
            var providers = Detect(validate: true);
            // The first error-free candidate that has a token is preferred, otherwise the first
            // error-free one. For example, with [A error, B no token, C token] C is chosen;
            // without C, B is chosen.
            var selected = providers.FirstOrDefault(provider => string.IsNullOrEmpty(provider.Error) && provider.HasToken)
                ?? providers.FirstOrDefault(provider => string.IsNullOrEmpty(provider.Error));
            if (selected != null) return selected.LibraryPath;

            // The message lists at most five failing candidates, each as "file name: error".
            var details = string.Join(Environment.NewLine, providers.Where(provider => !string.IsNullOrWhiteSpace(provider.Error))
                .Take(5).Select(provider => Path.GetFileName(provider.LibraryPath) + ": " + provider.Error));
            throw new FileNotFoundException("No usable PKCS#11 middleware was detected. Install the middleware supplied by your signature provider (for example Aruba/Bit4id, Namirial or InfoCert), or configure a custom PKCS#11 library path."
                + (string.IsNullOrWhiteSpace(details) ? string.Empty : Environment.NewLine + Environment.NewLine + details));
        }

        public static List<Pkcs11ProviderInfo> Detect(bool validate)
        {
            ComponentInfo.SetLicense(GEMBOX_LICENSE);
            var result = new List<Pkcs11ProviderInfo>();
            // Keys are normalized full paths compared ignoring case. A DLL reached from two roots,
            // such as Bit4id\Universal MW and later the Bit4id root recursively, is therefore
            // listed once, under the label of the first search that found it.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Registry locations are searched first, so DLLs found there come earlier in the
            // preference order.
            AddFirmaCertaRegistryCandidates(result, seen);

            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            AddVendorDirectory(result, seen, Path.Combine(programFilesX86, "FirmaCerta"), "Namirial / FirmaCerta");
            AddVendorDirectory(result, seen, Path.Combine(programFiles, "FirmaCerta"), "Namirial / FirmaCerta");
            AddVendorDirectory(result, seen, Path.Combine(programFilesX86, "Namirial"), "Namirial");
            AddVendorDirectory(result, seen, Path.Combine(programFiles, "Namirial"), "Namirial");

            // ArubaSign folders are probed from most to least specific; architecture is not
            // filtered here but later in Validate.
            AddVendorDirectory(result, seen, Path.Combine(localAppData, "ArubaSign", "asp", "win-x64"), "ArubaSign");
            AddVendorDirectory(result, seen, Path.Combine(localAppData, "ArubaSign", "asp", "win-x86"), "ArubaSign");
            AddVendorDirectory(result, seen, Path.Combine(localAppData, "ArubaSign", "asp"), "ArubaSign");
            AddVendorDirectory(result, seen, Path.Combine(localAppData, "ArubaSign"), "ArubaSign");
            AddVendorDirectory(result, seen, Path.Combine(programFilesX86, "Aruba"), "Aruba");
            AddVendorDirectory(result, seen, Path.Combine(programFiles, "Aruba"), "Aruba");
            AddVendorDirectory(result, seen, Path.Combine(programFilesX86, "ArubaSign"), "ArubaSign");
            AddVendorDirectory(result, seen, Path.Combine(programFiles, "ArubaSign"), "ArubaSign");

            AddVendorDirectory(result, seen, Path.Combine(programFilesX86, "Bit4id", "Universal MW"), "Bit4id Universal Middleware");
            AddVendorDirectory(result, seen, Path.Combine(programFiles, "Bit4id", "Universal MW"), "Bit4id Universal Middleware");
            AddVendorDirectory(result, seen, Path.Combine(programFilesX86, "Bit4id", "SmartcardAgent", "etc"), "Bit4id SmartcardAgent");
            AddVendorDirectory(result, seen, Path.Combine(programFiles, "Bit4id", "SmartcardAgent", "etc"), "Bit4id SmartcardAgent");
            AddVendorDirectory(result, seen, Path.Combine(programFilesX86, "Bit4id", "namirialsign", "etc"), "Bit4id / Namirial Sign");
            AddVendorDirectory(result, seen, Path.Combine(programFiles, "Bit4id", "namirialsign", "etc"), "Bit4id / Namirial Sign");
            AddVendorDirectory(result, seen, Path.Combine(programFilesX86, "Bit4id", "infocameresign", "etc", "sign_engine"), "Bit4id / InfoCamere Sign");
            AddVendorDirectory(result, seen, Path.Combine(programFiles, "Bit4id", "infocameresign", "etc", "sign_engine"), "Bit4id / InfoCamere Sign");
            AddVendorDirectory(result, seen, Path.Combine(programFilesX86, "Bit4id", "infocameresign"), "Bit4id / InfoCamere Sign");
            AddVendorDirectory(result, seen, Path.Combine(programFiles, "Bit4id", "infocameresign"), "Bit4id / InfoCamere Sign");
            // The broad Bit4id roots come last, so their recursive search only adds files not
            // already found in the specific subfolders above.
            AddVendorDirectory(result, seen, Path.Combine(programFilesX86, "Bit4id"), "Bit4id");
            AddVendorDirectory(result, seen, Path.Combine(programFiles, "Bit4id"), "Bit4id");

            AddInfoCertSignDesktopCandidates(result, seen, localAppData);
            AddVendorDirectory(result, seen, Path.Combine(programFilesX86, "InfoCert"), "InfoCert");
            AddVendorDirectory(result, seen, Path.Combine(programFiles, "InfoCert"), "InfoCert");
            AddVendorDirectory(result, seen, Path.Combine(programFilesX86, "Dike"), "InfoCert / Dike");
            AddVendorDirectory(result, seen, Path.Combine(programFiles, "Dike"), "InfoCert / Dike");

            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // System folders are probed only at top level for the fixed names, never recursively.
            AddModulesInDirectory(result, seen, Path.Combine(windows, "System32"), "System middleware");
            AddModulesInDirectory(result, seen, Path.Combine(windows, "SysWOW64"), "System middleware (32-bit)");

            // Without validation, entries keep their default Error and HasToken values.
            if (validate)
            {
                foreach (var provider in result) Validate(provider);
            }
            return result;
        }

        /// <summary>
        /// Checks an arbitrary path labelled Custom; problems are reported in Error instead of
        /// being thrown.
        /// </summary>
        public static Pkcs11ProviderInfo TestLibrary(string libraryPath)
        {
            var provider = new Pkcs11ProviderInfo { Vendor = "Custom", LibraryPath = Normalize(libraryPath) };
            Validate(provider);
            return provider;
        }

        /// <summary>
        /// Error left null means the library is usable. Both fields are reset first, so calling
        /// this again on the same object gives fresh results.
        /// </summary>
        static void Validate(Pkcs11ProviderInfo provider)
        {
            provider.Error = null;
            provider.HasToken = false;
            try
            {
                if (string.IsNullOrWhiteSpace(provider.LibraryPath) || !File.Exists(provider.LibraryPath))
                {
                    provider.Error = "File not found.";
                    return;
                }
                if (!IsCompatibleArchitecture(provider.LibraryPath))
                {
                    provider.Error = "Incompatible DLL architecture.";
                    return;
                }
                using (var module = new PdfPkcs11Module(provider.LibraryPath, true))
                {
                    // HasToken is true when at least one token is reported; the module is disposed
                    // right after this check.
                    provider.HasToken = module.Tokens != null && module.Tokens.Count > 0;
                }
            }
            catch (Exception ex)
            {
                provider.Error = ex.Message;
            }
        }

        /// <summary>
        /// Looks up PathApp under both the native and the WOW6432Node key in HKCU and HKLM, four
        /// lookups in all. A failure in one lookup, such as denied access, is ignored and the next
        /// lookup still runs.
        /// </summary>
        static void AddFirmaCertaRegistryCandidates(List<Pkcs11ProviderInfo> result, HashSet<string> seen)
        {
            var keyPaths = new[]
            {
                @"Software\Namirial\Firmacerta\fcsign.exe",
                @"Software\WOW6432Node\Namirial\Firmacerta\fcsign.exe"
            };
            var hives = new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine };
            foreach (var hive in hives)
            {
                foreach (var keyPath in keyPaths)
                {
                    try
                    {
                        using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                        using (RegistryKey key = baseKey.OpenSubKey(keyPath))
                        {
                            string pathApp = key == null ? null : key.GetValue("PathApp") as string;
                            if (!string.IsNullOrWhiteSpace(pathApp))
                            {
                                // When PathApp names an existing file, its folder is searched
                                // instead; any other value is treated as a folder, and
                                // AddVendorDirectory ignores it if that folder does not exist.
                                if (File.Exists(pathApp)) pathApp = Path.GetDirectoryName(pathApp);
                                AddVendorDirectory(result, seen, pathApp, "Namirial / FirmaCerta");
                            }
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// The app-* version folders are visited newest-write-first, so native DLLs of more recent
        /// builds come earlier in the list.
        /// </summary>
        static void AddInfoCertSignDesktopCandidates(List<Pkcs11ProviderInfo> result, HashSet<string> seen, string localAppData)
        {
            string installRoot = Path.Combine(localAppData, "Infocert-Sign-Desktop");
            if (!Directory.Exists(installRoot)) return;

            try
            {
                foreach (var appDir in Directory.GetDirectories(installRoot, "app-*", SearchOption.TopDirectoryOnly)
                    .OrderByDescending(dir => Directory.GetLastWriteTimeUtc(dir)))
                {
                    var win64 = Path.Combine(appDir, "resources", "app.asar.unpacked", "node_modules", "@ice", "dike-core-win64", "native");
                    AddModulesInDirectory(result, seen, win64, "InfoCert Sign Desktop");
                    var win32 = Path.Combine(appDir, "resources", "app.asar.unpacked", "node_modules", "@ice", "dike-core-win32", "native");
                    AddModulesInDirectory(result, seen, win32, "InfoCert Sign Desktop");
                }
            }
            catch { }

            // Runs even if the folder enumeration failed, and picks up DLLs anywhere under the
            // root; paths already seen are skipped.
            AddVendorDirectory(result, seen, installRoot, "InfoCert Sign Desktop");
        }

        static void AddModulesInDirectory(List<Pkcs11ProviderInfo> result, HashSet<string> seen, string directory, string vendor)
        {
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) return;
            foreach (var name in ModuleNames) AddCandidate(result, seen, Path.Combine(directory, name), vendor);
        }

        /// <summary>
        /// Probes the top level first, then searches recursively for each name. An error in one
        /// search, for example denied access in a subfolder, drops that name's recursive results
        /// but continues with the next name.
        /// </summary>
        static void AddVendorDirectory(List<Pkcs11ProviderInfo> result, HashSet<string> seen, string root, string vendor)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return;
            AddModulesInDirectory(result, seen, root, vendor);
            foreach (var name in ModuleNames)
            {
                try
                {
                    foreach (var file in Directory.GetFiles(root, name, SearchOption.AllDirectories)) AddCandidate(result, seen, file, vendor);
                }
                catch { }
            }
        }

        static void AddCandidate(List<Pkcs11ProviderInfo> result, HashSet<string> seen, string path, string vendor)
        {
            path = Normalize(path);
            // Only existing files are added, and seen.Add returns false for a path that was
            // already added.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || !seen.Add(path)) return;
            result.Add(new Pkcs11ProviderInfo { Vendor = vendor, LibraryPath = path });
        }

        /// <summary>
        /// Strips whitespace and surrounding quotes, expands %VARIABLES% and makes the path
        /// absolute. If GetFullPath throws, for example on invalid characters, the trimmed but
        /// unexpanded string is returned.
        /// </summary>
        static string Normalize(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return string.Empty;
            try { return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'))); }
            catch { return path.Trim().Trim('"'); }
        }

        /// <summary>
        /// Reads the PE header: the MZ signature, the header offset at 0x3C, the PE signature and
        /// the machine field. It returns false only when a readable PE header names a machine other
        /// than the process's own; unreadable or non-PE files count as compatible and are left for
        /// the module load to reject.
        /// </summary>
        static bool IsCompatibleArchitecture(string path)
        {
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new BinaryReader(stream))
                {
                    if (stream.Length < 64 || reader.ReadUInt16() != 0x5A4D) return true;
                    stream.Position = 0x3C;
                    int peOffset = reader.ReadInt32();
                    // The +6 covers the 4-byte PE signature plus the 2-byte machine field read
                    // next.
                    if (peOffset <= 0 || peOffset + 6 > stream.Length) return true;
                    stream.Position = peOffset;
                    if (reader.ReadUInt32() != 0x00004550) return true;
                    ushort machine = reader.ReadUInt16();
                    // 0x014c is x86 and 0x8664 is x64, so any other machine value, such as ARM64,
                    // is reported as incompatible in either process.
                    if (IntPtr.Size == 4) return machine == 0x014c; // 32-bit process
                    return machine == 0x8664; // 64-bit process
                }
            }
            catch { return true; }
        }
    }
}

/*
 * Reads and writes the server settings in Settings.json beside the executable, finds installed 1C
 * platform folders, and opens one late-bound COM connection to the database through the platform's
 * comcntr.dll connector. Connect reads the static Settings, so LoadSettings has to run first.
 * GetConnectorName checks the platform folder and the DLL's architecture and builds the ProgID.
 * Get1CInstance creates the connector, and the connection and the connector stay in _1CConn and
 * _1CApp until Disconnect releases both and clears them. CheckAuth compares an HTTP Basic
 * Authorization header with a given name and password.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace PriceChecker1CServer
{
    public partial class Program
    {
        /// <summary>
        /// Newtonsoft.Json fills this from Settings.json. Keys missing from the file keep the
        /// initializer values below, and keys it does not know are ignored.
        /// </summary>
        public class _Settings
        {
            public const int DefaultDBTimeout = 3600;
            public const int DefaultServerPort = 9090;
            public const string DefaultServerUser = "admin";
            public const string DefaultServerPassword = "admin";

            public string Platform { get; set; } = "";
            public string DBPath { get; set; } = "";
            public string DBUser { get; set; } = "";
            public string DBPassword { get; set; } = "";
            public string PriceTypeId { get; set; } = "";
            public string PriceTypeName { get; set; } = "";
            public string StoreId { get; set; } = "";
            public string StoreName { get; set; } = "";
            public bool ProcessWeightBarcode { get; set; } = false;
            public int DBTimeout { get; set; } = DefaultDBTimeout;
            public string APIUser { get; set; } = "";
            public string APIPassword { get; set; } = "";
            public int ServerPort { get; set; } = DefaultServerPort;
            public string ServerUser { get; set; } = DefaultServerUser;
            public string ServerPassword { get; set; } = DefaultServerPassword;
            public bool ShowProductInfo { get; set; } = false;
            public bool ShowProductQuantity { get; set; } = false;
            public bool ServerLogDebug { get; set; } = false;
        }

        /// <summary>
        /// LoadSettings swaps in a whole new object, so code holding an earlier reference to
        /// Settings does not see the loaded values.
        /// </summary>
        public static _Settings Settings = new _Settings();
        /// <summary>
        /// Get1CPlatforms adds full directory paths here, the same form GetConnectorName expects in
        /// Settings.Platform.
        /// </summary>
        public static List<string> Platforms = new List<string>();

        /// <summary>
        /// Both fields are null while disconnected and are set together by Connect. Calls through
        /// them are late-bound because they are dynamic.
        /// </summary>
        private static dynamic _1CApp = null;
        private static dynamic _1CConn = null;
        private static System.Threading.Timer _timer = null;
        /// <summary>
        /// Only Disconnect takes this lock in the code shown.
        /// </summary>
        private static object _lock = new object();

        public static void Connect()
        {
            // A live connection is reused as it is, so changed settings take effect only after
            // Disconnect.
            if (_1CConn != null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(Settings.DBPath))
            {
                throw new Exception("Путь к базе данных не задан!");
            }

            // The real password is passed to the connector only. The masked copy with "***" is
            // used for log lines.
            string connectionString = GetConnectionString(Settings.DBPath, Settings.DBUser, Settings.DBPassword);
            string logConnectionString = GetConnectionString(Settings.DBPath, Settings.DBUser, "***");

            Logger.Info($"Connect to {logConnectionString}...");

            // Passing false means the connector is never registered here. If its ProgID cannot be
            // resolved, Get1CInstance throws.
            _1CApp = Get1CInstance(GetConnectorName(Settings.Platform, false));

            try
            {
                // If Connect fails, _1CConn stays null. The bare throw rethrows the original
                // exception with its stack.
                _1CConn = _1CApp.Connect(connectionString);
            }
            catch
            {
                // Disconnect releases nothing without a connection, so the connector is released here.
                ReleaseComObjectSafe(_1CApp);
                _1CApp = null;
                throw;
            }

            Logger.Info($"Connect to {logConnectionString} succeeded");
        }

        public static void Disconnect()
        {
            lock (_lock)
            {
                if (_1CConn == null)
                {
                    return;
                }

                // The connection is released before the connector that created it.
                ReleaseComObjectSafe(_1CConn);
                ReleaseComObjectSafe(_1CApp);

                _1CConn = null;
                _1CApp = null;

                // The first collection and the finalizer wait let unreachable runtime wrappers
                // drop their COM references now rather than later. The second collection reclaims
                // objects freed by those finalizers.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();

                string connectionString = GetConnectionString(Settings.DBPath, Settings.DBUser, "***");

                Logger.Info($"Disconnect from {connectionString}");
            }
        }

        /// <summary>
        /// ReleaseComObject returns the wrapper's remaining count, so the loop ends at zero,
        /// dropping every reference taken through this wrapper. Later calls through the same object
        /// then fail. Null and non-COM objects are ignored, and release errors are swallowed.
        /// </summary>
        static void ReleaseComObjectSafe(object obj)
        {
            if (obj != null && Marshal.IsComObject(obj))
            {
                try
                {
                    while (Marshal.ReleaseComObject(obj) > 0) { }
                }
                catch { }
            }
        }

        /// <summary>
        /// Only semicolons at either end of dbPath are removed, the user is trimmed of whitespace,
        /// and the password is inserted unchanged. For example, "File=\"C:\\Base\";", " Admin " and
        /// "p" give File="C:\Base";Usr="Admin";Pwd="p".
        /// </summary>
        public static string GetConnectionString(string dbPath, string dbUser, string dbPassword)
        {
            return $"{dbPath.Trim(';')};Usr=\"{dbUser.Trim()}\";Pwd=\"{dbPassword}\"";
        }

        /// <summary>
        /// The ProgID is looked up as a registered COM class first. If that finds nothing, the
        /// method looks for a type with that full name in the loaded assemblies.
        /// </summary>
        static object Get1CInstance(string connector)
        {
            Type? type = Type.GetTypeFromProgID(connector) ?? GetLoadedType(connector);

            if (type == null)
            {
                throw new Exception($"{connector} не зарегистрирован!");
            }

            object? obj = Activator.CreateInstance(type);

            if (obj == null)
            {
                throw new Exception($"Объект {connector} не может быть создан!");
            }

            return obj;
        }

        static Type? GetLoadedType(string fullName)
        {
            // This returns the first matching type in the order the assemblies are listed, or null
            // when none has that name.
            return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null);
        }

        /// <summary>
        /// The scheme prefix is matched without regard to case. The credentials are decoded as
        /// UTF-8 and split at the first colon only, so "user:pa:ss" gives user "user" and password
        /// "pa:ss". Both parts are compared ordinally and case-sensitively. A missing header,
        /// another scheme, a missing colon or malformed base64 (whose exception is caught) all
        /// return false.
        /// </summary>
        public static bool CheckAuth(HttpRequest request, string name, string password)
        {
            if (!request.Headers.TryGetValue("Authorization", out var authHeader) || !authHeader.ToString().StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            try
            {
                // Trim accepts extra spaces between "Basic" and the encoded value.
                var encodedCredentials = authHeader.ToString().Substring("Basic ".Length).Trim();
                var decodedCredentials = Encoding.UTF8.GetString(Convert.FromBase64String(encodedCredentials));
                var parts = decodedCredentials.Split(':', 2);

                if (parts.Length != 2) return false;

                var username = parts[0];
                var pass = parts[1];

                if (username != name || pass != password)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// When the file is missing, blank or holds JSON null, the current Settings are written to
        /// it. These are the defaults unless something was loaded earlier in the process. Malformed
        /// JSON makes the deserializer throw instead, so the error is logged, Settings stay as they
        /// were and the file is not overwritten.
        /// </summary>
        public static void LoadSettings()
        {
            try
            {
                string pathSettings = Path.Combine(AppContext.BaseDirectory, "Settings.json");

                bool createDefaultSettings = false;

                if (File.Exists(pathSettings))
                {
                    string json = File.ReadAllText(pathSettings);

                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        // This returns null when the whole document is the JSON literal null.
                        _Settings settings = JsonConvert.DeserializeObject<_Settings>(json);

                        if (settings != null)
                        {
                            Settings = settings;
                        }
                        else
                        {
                            Logger.Warning($"Settings file {pathSettings} is incorrect! {json}");

                            createDefaultSettings = true;
                        }
                    }
                    else
                    {
                        Logger.Warning($"Settings file {pathSettings} is empty!");

                        createDefaultSettings = true;
                    }
                }
                else
                {
                    Logger.Warning($"Settings file not found {pathSettings}!");

                    createDefaultSettings = true;
                }

                if (createDefaultSettings)
                {
                    Logger.Warning($"Create default settings {pathSettings}!");

                    // The current Settings are written, which are the initializer defaults if
                    // nothing has been loaded yet.
                    string json = JsonConvert.SerializeObject(Settings, Formatting.Indented);

                    System.IO.File.WriteAllText(pathSettings, json);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.ToString());
            }
        }

        /// <summary>
        /// The whole file is overwritten. A failure is logged by message only and not rethrown, so
        /// the caller cannot tell that the save failed.
        /// </summary>
        public static void SaveSettings()
        {
            try
            {
                string pathSettings = Path.Combine(AppContext.BaseDirectory, "Settings.json");

                string json = JsonConvert.SerializeObject(Settings, Formatting.Indented);

                System.IO.File.WriteAllText(pathSettings, json);

                Logger.Info($"Settings saved to {pathSettings}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// Strings shorter than length + 3 come back unchanged. Otherwise length / 2 characters are
        /// kept from each end around "...". For example, a 20-character string with length 10 gives
        /// 5 + 3 + 5 = 13 characters, and length 11 gives the same result because 11 / 2 is 5.
        /// </summary>
        public static string MiddleEllipsis(string str, int length)
        {
            return str.Length < length + 3 ? str : str.Substring(0, length / 2) + "..." + str.Substring(str.Length - length / 2, length / 2);
        }

        /// <summary>
        /// Platform folders come from each InstalledLocation= line of the launcher configuration
        /// and from the two fixed Program Files folders. A subfolder counts only if it has
        /// bin\comcntr.dll. The fixed folders are scanned inside the using block, so nothing at all
        /// is found when the configuration file is absent.
        /// </summary>
        private static void Get1CPlatforms()
        {
            string file = $"{Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)}\\1C\\1CEStart\\1CEStart.cfg";

            if (!File.Exists(file))
            {
                Logger.Error($"{file} not found!");

                return;
            }

            using (StreamReader sr = new StreamReader(file))
            {
                string? line;

                while ((line = sr.ReadLine()) != null)
                {
                    string loc = "InstalledLocation=";

                    if (line.StartsWith(loc, StringComparison.OrdinalIgnoreCase))
                    {
                        // The path is the rest of the line, taken without trimming.
                        string path = line.Substring(loc.Length);

                        if (Directory.Exists(path))
                        {
                            var dirs = Directory.EnumerateDirectories(path);

                            foreach (var dir in dirs)
                            {
                                // EnumerateDirectories yields rooted paths, and Path.Combine drops
                                // everything before a rooted argument, so this resolves to
                                // dir\bin\comcntr.dll.
                                string comcntr = Path.Combine(path, dir, "bin", "comcntr.dll");

                                if (File.Exists(comcntr))
                                {
                                    Platforms.Add(dir);
                                }
                            }
                        }
                    }
                }

                string x64 = @"C:\Program Files\1cv8";

                if (Path.Exists(x64))
                {
                    var dirs = Directory.EnumerateDirectories(x64);

                    foreach (var dir in dirs)
                    {
                        string comcntr = Path.Combine(x64, dir, "bin", "comcntr.dll");

                        if (File.Exists(comcntr))
                        {
                            Platforms.Add(dir);
                        }
                    }
                }

                string x86 = @"C:\Program Files (x86)\1cv8";

                if (Path.Exists(x86))
                {
                    var dirs = Directory.EnumerateDirectories(x86);

                    foreach (var dir in dirs)
                    {
                        string comcntr = Path.Combine(x86, dir, "bin", "comcntr.dll");

                        if (File.Exists(comcntr))
                        {
                            Platforms.Add(dir);
                        }
                    }
                }

                // Duplicates are removed by exact string comparison, so the same folder written
                // with different case still appears twice. Entries added by earlier calls are
                // kept.
                Platforms = Platforms.DistinctBy(x => x).ToList();
            }
        }

        /// <summary>
        /// This follows the PE format. Offset 0x3C holds the file offset of the signature, which
        /// must read as "PE\0\0" (0x00004550 little-endian), and the next two bytes are the COFF
        /// Machine field. A truncated file throws from BinaryReader, and an unlisted machine value
        /// throws.
        /// </summary>
        public static System.Runtime.InteropServices.Architecture GetNativeBinaryArchitecture(string fileName)
        {
            using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var br = new BinaryReader(fs))
            {
                br.BaseStream.Seek(0x3C, SeekOrigin.Begin);

                uint peOffset = br.ReadUInt32();

                br.BaseStream.Seek(peOffset, SeekOrigin.Begin);

                if (br.ReadUInt32() != 0x00004550)
                {
                    throw new Exception($"\"{fileName}\" не является PE файлом!");
                }

                ushort machine = br.ReadUInt16();

                return
                    machine == 0x014C ? Architecture.X86 :
                    machine == 0x8664 ? Architecture.X64 :
                    machine == 0x01C0 ? Architecture.Arm :
                    machine == 0xAA64 ? Architecture.Arm64 :
                                        throw new Exception($"Не удалось определить архитектуру файла \"{fileName}\"!");
            }
        }

        /// <summary>
        /// The DLL must match the process architecture because it is loaded into this process. The
        /// ProgID comes from the DLL's product version, so version 8.3 gives "V83.COMConnector".
        /// When register is true, the method registers the DLL only if that ProgID cannot already
        /// be created.
        /// </summary>
        private static string GetConnectorName(string platform, bool register)
        {
            if (string.IsNullOrWhiteSpace(platform))
            {
                throw new Exception("Платформа 1С:Предприятие не задана!");
            }

            string comcntrPathname = Path.Combine(platform, "bin", "comcntr.dll");

            if (!File.Exists(comcntrPathname))
            {
                throw new Exception($"Файл \"{comcntrPathname}\" не найден!");
            }

            System.Runtime.InteropServices.Architecture processArchitecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture;

            System.Runtime.InteropServices.Architecture fileNameArchitecture = GetNativeBinaryArchitecture(comcntrPathname);

            if (processArchitecture != fileNameArchitecture)
            {
                throw new Exception($"Архитектура \"{comcntrPathname}\" ({fileNameArchitecture}) не совпадает с архитектурой процесса ({processArchitecture})!");
            }

            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(comcntrPathname);

            string connector = $"V{versionInfo.ProductMajorPart}{versionInfo.ProductMinorPart}.COMConnector";

            // Without COM the connector is not registered but loaded, and found by its ProgID as
            // the full name of its class.
            if (!OperatingSystem.IsWindows())
            {
                System.Reflection.Assembly.LoadFrom(comcntrPathname);
            }

            if (register)
            {
                bool registered = false;

                try
                {
                    Type? type = Type.GetTypeFromProgID(connector) ?? GetLoadedType(connector);

                    if (type != null)
                    {
                        // A successful creation proves registration. The test instance is released
                        // at once.
                        object? obj = Activator.CreateInstance(type);

                        if (obj != null)
                        {
                            registered = true;
                            ReleaseComObjectSafe(obj);
                        }
                    }
                }
                catch { }

                if (!registered)
                {
                    // The regsvr32 copy is chosen to match the process bitness. Any architecture
                    // other than x86 or x64 is rejected here.
                    var dir =
                        processArchitecture == Architecture.X86 ? Environment.GetFolderPath(Environment.SpecialFolder.SystemX86) :
                        processArchitecture == Architecture.X64 ? Environment.GetFolderPath(Environment.SpecialFolder.System) :
                                                                  throw new Exception($"Архитектура {processArchitecture} не поддерживается!");

                    var pathname = System.IO.Path.Combine(dir, "regsvr32.exe");
                    var psi = new System.Diagnostics.ProcessStartInfo()
                    {
                        FileName = pathname,
                        UseShellExecute = true,
                        Verb = "runas",
                    };
                    psi.ArgumentList.Add(comcntrPathname);
                    psi.ArgumentList.Add("/s");

                    var process = System.Diagnostics.Process.Start(psi)!;

                    // The method waits for regsvr32 to exit. Any non-zero exit code is treated as
                    // a failed registration.
                    process.WaitForExit();

                    if (process.ExitCode != 0)
                    {
                        throw new Exception($"При регистрации \"{comcntrPathname}\" произошла ошибка!");
                    }
                }
            }

            return connector;
        }
    }
}

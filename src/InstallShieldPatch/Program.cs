/*
 * Patches an installed product by comparing the installer's bundled Setup.ini with the version
 * recorded under the machine's Uninstall registry keys. It proceeds only when the product is a
 * supported entry, is installed, shares the same major version and is older than the patch. It
 * then copies the per-user data folder for the old version to a folder named for the new version,
 * silently uninstalls the old product with msiexec, runs the bundled Setup.exe elevated, and
 * launches the product from its newly recorded install location. PrepareLog must run before
 * WriteLog for log output to reach a file, and unhandled exceptions are routed to the log and a
 * message box.
 */
#region using

using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using RALNONO.Ge.Deployment.Patch.InstallShield.Properties;
using System.Collections.Generic;

#endregion

namespace RALNONO.Ge.Deployment.Patch.InstallShield
{
    #region class Program

    /// <summary>
    /// Defines the <see cref="Program" />
    /// </summary>
    internal class Program
    {
        #region Public Fields

        /// <summary>
        /// Native Uninstall path; every registry lookup below searches it first and then falls back
        /// to the Wow6432Node path.
        /// </summary>
        public const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        public const string Wow64UninstallKeyPath = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

        #endregion

        #region Methods

        /// <summary>
        /// Windows Forms dialogs and the waiting form need a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main()
        {

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Keys must equal both the Product value in Setup.ini and the registry DisplayName.
            // Values are executable paths relative to the product's InstallLocation, which Install
            // joins with Path.Combine, so a value may name a subfolder.
            var supportedProducts = new Dictionary<string, string>();
            supportedProducts.Add("PatternMagic II", "PatternMagicII.exe");
            supportedProducts.Add("MarkerMagic II", @"Dll\MarkerMagicII.exe");
            supportedProducts.Add("CREACOMPO II Torso", "CREACOMPOIITorso.exe");

            var productName = string.Empty;
            // Stays visible for the whole run, owns every message box, and is disposed in the
            // finally block.
            var waittingForm = new WaittingForm();
            try
            {
                waittingForm.Show();
                // Application.Run is never called here, so DoEvents lets the form paint before the
                // blocking work starts.
                Application.DoEvents();
                // Logging is prepared before the handlers are attached, so any exception they
                // report reaches the log file.
                PrepareLog();
                AttachUnhandledException();

                try
                {
                    var installerInfo = GetInstallerInfo();
                    productName = installerInfo.Item1;
                    var version = installerInfo.Item2;

                    // GetInstalledVersion returns null for an empty name, so this lookup is
                    // harmless before productName is validated below.
                    var currentVersion = GetInstalledVersion(productName);

                    // The checks run in a fixed order: installer info, then installation, then
                    // major version, then newer-than-installed. The first check that fails shows
                    // its message and ends the run.
                    if (string.IsNullOrEmpty(productName) || version == null || !supportedProducts.ContainsKey(productName))
                    {
                        MessageBox.Show(waittingForm, Resources.InstallerInfoNotFound, Resources.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        return;
                    }

                    if (currentVersion == null)
                    {
                        MessageBox.Show(waittingForm, Resources.NotInstalledMessage, Resources.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        return;
                    }

                    // For example, installed 2.5 against patch 3.0 is refused because the majors 2
                    // and 3 differ.
                    if (currentVersion.Major != version.Major)
                    {
                        MessageBox.Show(waittingForm, string.Format(Resources.CanNotApplyPatch, version.Major, version.Minor, currentVersion), Resources.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        return;
                    }

                    if (currentVersion >= version)
                    {
                        MessageBox.Show(waittingForm, Resources.AlreadyInstalledNewVersionMessage, Resources.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        return;
                    }

                    var sourceDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Toray Advanced Computer Solution, Inc" + @"\" + currentVersion;
                    if (Directory.Exists(sourceDataPath))
                    {
                        var destDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Toray Advanced Computer Solution, Inc" + @"\" + version;
                        // An existing folder for the new version is never overwritten, and a
                        // failed copy does not stop the patch.
                        if (!Directory.Exists(destDataPath))
                        {
                            try
                            {
                                CopyDirectory(sourceDataPath, destDataPath);
                            }
                            catch
                            {
                            }
                        }
                    }

                    // Uninstall waits for msiexec to exit and throws on a nonzero exit code, so
                    // installation begins only after a successful removal.
                    Uninstall(productName);
                    // Install returns the executable path built from the InstallLocation read
                    // after setup finishes, and Startup runs it if the file exists.
                    Startup(Install(productName, supportedProducts[productName]));
                }
                catch (Exception ex)
                {
                    // Failures from the checks, data copy, uninstall or install all end here: they
                    // are logged and shown, and the form is still disposed.
                    WriteLog(string.Empty, ex);
                    MessageBox.Show(waittingForm, ex.Message, Resources.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                if (waittingForm != null)
                {
                    waittingForm.Dispose();
                }
            }
        }

        /// <summary>
        /// Opens the executable by passing its path to Explorer instead of starting it directly.
        /// Nothing happens if the file is missing, for example when InstallLocation was empty and
        /// the path is relative. The process handle is released at once without waiting, and start
        /// failures are only logged.
        /// </summary>
        private static void Startup(string exePath)
        {
            if (File.Exists(exePath))
            {
                var execInfo = new ProcessStartInfo
                {
                    FileName = @"EXPLORER.EXE",
                    Arguments = exePath,
                    WorkingDirectory = Path.GetDirectoryName(exePath)
                };

                try
                {
                    using (Process.Start(execInfo))
                    {
                    }
                }
                catch (Exception ex)
                {
                    WriteLog(ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Runs msiexec /X{code} /qn elevated through the RunAs verb, using the product code found
        /// by a case-insensitive DisplayName match under HKLM. It waits for msiexec to exit and
        /// turns a nonzero exit code into an ApplicationException carrying the name and code. A
        /// declined elevation prompt throws from Process.Start and reaches Main's catch.
        /// </summary>
        private static void Uninstall(string displayName)
        {
            var execInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe"),
                Arguments = @"/X" + GetProductCode(displayName, RegistryHive.LocalMachine) + @" /qn",
                Verb = "RunAs",
                UseShellExecute = true,
                WorkingDirectory = Path.GetTempPath()
            };

            using (var process = new Process { StartInfo = execInfo })
            {
                if (process.Start())
                {
                    process.WaitForExit();

                    if (process.ExitCode != 0)
                    {
                        var message = string.Format(Resources.InstallationErrorOccurred, displayName, process.ExitCode);
                        throw new ApplicationException(message);
                    }
                }
                else
                {
                    // Builds the same bundled Setup.exe path as Install so that the error message
                    // names that file.
                    var exe = Path.Combine(Application.StartupPath, Environment.Is64BitOperatingSystem ? @"x64\Setup.exe" : @"x86\Setup.exe");
                    var message = string.Format(Resources.CannotVerbInstallerExe, Path.GetFileName(exe));
                    throw new ApplicationException(message);
                }
            }
        }

        /// <summary>
        /// Runs the bundled Setup.exe from the x64 or x86 folder, chosen by OS bitness as
        /// GetInstallerInfo also does, and waits for it to exit. A nonzero exit code throws. On
        /// success it returns InstallLocation from the registry combined with the product's
        /// relative executable path.
        /// </summary>
        private static string Install(string displayName, string exeName)
        {
            var exe = Path.Combine(Application.StartupPath, Environment.Is64BitOperatingSystem ? @"x64\Setup.exe" : @"x86\Setup.exe");
            // Japanese (1041) only when the current culture is exactly ja-JP, otherwise English
            // (1033). For example, the arguments become /L1041 /v" /qr", where /v hands the quoted
            // text to the inner MSI install for a reduced UI.
            var languageCode = Thread.CurrentThread.CurrentCulture.Equals(new CultureInfo("ja-JP")) ? "1041" : "1033";

            var execInfo = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = string.Format("/L{0} /v\" /qr\"", languageCode),
                Verb = "RunAs",
                UseShellExecute = true,
                WorkingDirectory = Path.GetTempPath()
            };

            using (var process = new Process { StartInfo = execInfo })
            {
                if (process.Start())
                {
                    process.WaitForExit();

                    if (process.ExitCode != 0)
                    {
                        var message = string.Format(Resources.InstallationErrorOccurred, displayName, process.ExitCode);
                        throw new ApplicationException(message);
                    }
                }
                else
                {
                    var message = string.Format(Resources.CannotVerbInstallerExe, Path.GetFileName(exe));
                    throw new ApplicationException(message);
                }
            }

            var installDir = GetInstallLocation(displayName);
            // If no InstallLocation is found, the result is just exeName, a relative path.
            return Path.Combine(installDir, exeName);
        }

        private static void AttachUnhandledException()
        {
            // ThreadException covers exceptions on the Windows Forms UI thread, while
            // UnhandledException covers all other exceptions in the domain.
            Application.ThreadException += Application_ThreadException;
            AppDomain.CurrentDomain.UnhandledException += Application_UnhandledException;
        }

        /// <summary>
        /// Creates a logs folder beside the executable, or prunes an existing one, and adds a Trace
        /// listener writing to a new timestamped file. Any failure is swallowed, so the program
        /// still runs without a file log.
        /// </summary>
        private static void PrepareLog()
        {
            try
            {
                var logDir = Path.Combine(Application.StartupPath, "logs");

                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }
                else
                {
                    try
                    {
                        var logFiles = Directory.GetFiles(logDir, "*.log", SearchOption.TopDirectoryOnly);
                        // File names are yyyyMMddHHmmss timestamps, so sorting them by name puts
                        // the oldest first. With 103 files, the loop deletes the first 3 and keeps
                        // 100, plus the new file created below.
                        if (logFiles.Length > 100)
                        {
                            var nameList = new List<string>();
                            nameList.AddRange(logFiles);
                            nameList.Sort();
                            for (var i = 0; i < logFiles.Length - 100; i++)
                            {
                                File.Delete(nameList[i]);
                            }
                        }
                    }
                    catch
                    {
                    }

                }

                var logFile = Path.Combine(logDir, DateTime.Now.ToString(@"yyyyMMddHHmmss") + ".log");
                var listener = new TextWriterTraceListener(logFile);
                // AutoFlush writes each line to disk immediately, so entries survive an abrupt
                // exit.
                Trace.AutoFlush = true;
                // Inserted at index 0 so the file listener comes before any listeners already
                // present.
                Trace.Listeners.Insert(0, listener);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Logs the full exception text, but the dialog shows only the header and the exception's
        /// message.
        /// </summary>
        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            var errorMessage = "ThreadException";
            WriteLog(errorMessage, e.Exception);
            errorMessage += Environment.NewLine + e.Exception.Message;
            MessageBox.Show(errorMessage, Resources.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// ExceptionObject is typed as object and need not be an Exception. A non-Exception object
        /// is logged through its ToString, and a null one is logged as the header alone.
        /// </summary>
        private static void Application_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var errorMessage = "UnhandledException";

            if (e.ExceptionObject == null)
            {
                WriteLog(errorMessage);
            }
            else
            {
                var exception = e.ExceptionObject as Exception;
                if (exception == null)
                {
                    var exceptionMessage = e.ExceptionObject.ToString();
                    WriteLog(errorMessage + Environment.NewLine + exceptionMessage);
                }
                else
                {
                    WriteLog(errorMessage, exception);
                    errorMessage += Environment.NewLine + exception.Message;
                }
            }

            MessageBox.Show(errorMessage, Resources.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Writes a blank separator line, a bracketed timestamp, the message and, when present, the
        /// exception's full ToString text. Errors raised while writing are swallowed so logging
        /// never throws.
        /// </summary>
        public static void WriteLog(string message, Exception exception = null)
        {
            try
            {
                Trace.WriteLine(string.Empty);
                Trace.WriteLine(DateTime.Now.ToString(@"[yyyy/MM/dd HH:mm:ss]"));
                Trace.WriteLine(message);

                if (exception != null)
                {
                    Trace.WriteLine(exception.ToString());
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same entry layout as the other overload but without a message line. This overload is not
        /// called in this file.
        /// </summary>
        public static void WriteLog(Exception exception)
        {
            try
            {
                Trace.WriteLine(string.Empty);
                Trace.WriteLine(DateTime.Now.ToString(@"[yyyy/MM/dd HH:mm:ss]"));
                Trace.WriteLine(exception.ToString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the bundled Setup.ini line by line, ignoring sections, and returns the Product
        /// value and the parsed ProductVersion. Either part is null when it is missing, when the
        /// file does not exist, or, for the version, when the text does not parse.
        /// </summary>
        private static Tuple<string, Version> GetInstallerInfo()
        {
            string productName = null;
            Version version = null;
            var productIniFile = Path.Combine(Application.StartupPath, Environment.Is64BitOperatingSystem ? @"x64\Setup.ini" : @"x86\Setup.ini");

            if (File.Exists(productIniFile))
            {
                using (var line = new StreamReader(productIniFile))
                {
                    while (line.Peek() > -1)
                    {
                        var text = line.ReadLine();

                        if (text.StartsWith("Product=", StringComparison.OrdinalIgnoreCase))
                        {
                            // 8 is the length of "Product="; a ProductVersion line does not match
                            // this prefix because it has no '=' after "Product".
                            productName = text.Substring(8).Trim();
                        }
                        else if (text.StartsWith("ProductVersion=", StringComparison.OrdinalIgnoreCase))
                        {
                            Version tmp = null;
                            // 15 is the length of "ProductVersion="; for example,
                            // "ProductVersion=2.1.0" yields version 2.1.0.
                            if (Version.TryParse(text.Substring(15).Trim(), out tmp))
                            {
                                version = tmp;
                            }
                        }

                        // Reading stops once both values are found, so later duplicates are
                        // ignored.
                        if (productName != null && version != null)
                        {
                            break;
                        }
                    }
                }
            }

            return new Tuple<string, Version>(productName, version);
        }

        /// <summary>
        /// Returns DisplayVersion from the first subkey whose DisplayName exactly equals the name
        /// (case-sensitive), searching the native view and then Wow6432Node. It returns null when
        /// nothing matches. The Version constructor throws if DisplayVersion is absent or cannot be
        /// parsed.
        /// </summary>
        private static Version GetInstalledVersion(string displayName)
        {
            if (string.IsNullOrEmpty(displayName))
            {
                return null;
            }

            using (var baseKey = Registry.LocalMachine)
            {
                using (var uninstallKey = baseKey.OpenSubKey(UninstallKeyPath))
                using (var wow64UninstallKey = baseKey.OpenSubKey(Wow64UninstallKeyPath))
                {
                    if (uninstallKey != null)
                    {
                        foreach (var subKeyName in uninstallKey.GetSubKeyNames())
                        {
                            using (var productKey = uninstallKey.OpenSubKey(subKeyName))
                            {
                                if ((productKey.GetValue("DisplayName") ?? string.Empty).ToString() == displayName)
                                {
                                    return new Version((productKey.GetValue("DisplayVersion") ?? string.Empty).ToString());
                                }
                            }
                        }
                    }

                    if (wow64UninstallKey != null)
                    {
                        foreach (var subKeyName in wow64UninstallKey.GetSubKeyNames())
                        {
                            using (var productKey = wow64UninstallKey.OpenSubKey(subKeyName))
                            {
                                if ((productKey.GetValue("DisplayName") ?? string.Empty).ToString() == displayName)
                                {
                                    return new Version((productKey.GetValue("DisplayVersion") ?? string.Empty).ToString());
                                }
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Same search as GetInstalledVersion, but returns InstallLocation, or an empty string when
        /// the value or product is missing. This match is case-sensitive, while
        /// GetProductCodeInternal ignores case.
        /// </summary>
        private static string GetInstallLocation(string displayName)
        {
            if (string.IsNullOrEmpty(displayName))
            {
                return string.Empty;
            }

            using (var baseKey = Registry.LocalMachine)
            {
                using (var uninstallKey = baseKey.OpenSubKey(UninstallKeyPath))
                using (var wow64UninstallKey = baseKey.OpenSubKey(Wow64UninstallKeyPath))
                {
                    if (uninstallKey != null)
                    {
                        foreach (var subKeyName in uninstallKey.GetSubKeyNames())
                        {
                            using (var productKey = uninstallKey.OpenSubKey(subKeyName))
                            {
                                if ((productKey.GetValue("DisplayName") ?? string.Empty).ToString() == displayName)
                                {
                                    return (productKey.GetValue("InstallLocation") ?? string.Empty).ToString();
                                }
                            }
                        }
                    }

                    if (wow64UninstallKey != null)
                    {
                        foreach (var subKeyName in wow64UninstallKey.GetSubKeyNames())
                        {
                            using (var productKey = wow64UninstallKey.OpenSubKey(subKeyName))
                            {
                                if ((productKey.GetValue("DisplayName") ?? string.Empty).ToString() == displayName)
                                {
                                    return (productKey.GetValue("InstallLocation") ?? string.Empty).ToString();
                                }
                            }
                        }
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Recursively copies files and subfolders, overwriting existing files. A newly created
        /// destination folder takes the source folder's attributes.
        /// </summary>
        private static void CopyDirectory(string sourceDirName, string destDirName)
        {
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
                File.SetAttributes(destDirName, File.GetAttributes(sourceDirName));
            }

            // Appending a separator lets the plain string concatenation below form valid child
            // paths.
            if (destDirName[destDirName.Length - 1] != Path.DirectorySeparatorChar)
            {
                destDirName = destDirName + Path.DirectorySeparatorChar;
            }

            var files = Directory.GetFiles(sourceDirName);
            foreach (var file in files)
            {
                File.Copy(file, destDirName + Path.GetFileName(file), true);
            }

            var dirs = Directory.GetDirectories(sourceDirName);
            foreach (var dir in dirs)
            {
                CopyDirectory(dir, destDirName + Path.GetFileName(dir));
            }
        }

        /// <summary>
        /// レジストリキーの製品の表示名から、製品コードを取得する。
        /// </summary>
        /// <returns>
        /// 存在する場合は GUID 形式の文字列。存在しない場合は string.Empty。
        /// </returns>
        public static string GetProductCode(string displayName, RegistryHive hKey)
        {
            RegistryKey registryKey = null;
            // Only HKCU and HKLM are accepted; any other hive throws an ArgumentException.
            switch (hKey)
            {
                case RegistryHive.CurrentUser:
                    registryKey = Registry.CurrentUser;
                    break;
                case RegistryHive.LocalMachine:
                    registryKey = Registry.LocalMachine;
                    break;
                default:
                    throw new ArgumentException("hKey");
            }

            var productCode = string.Empty;
            using (registryKey)
            {
                using (var uninstallKey = registryKey.OpenSubKey(UninstallKeyPath))
                {
                    if (uninstallKey != null)
                    {
                        productCode = GetProductCodeInternal(displayName, uninstallKey);

                        // GetProductCodeInternal returns null for "not found", while this method
                        // reports "not found" as an empty string after both views are searched.
                        if (productCode != null)
                        {
                            return productCode;
                        }
                    }
                }

                // The Wow6432Node view is searched only on a 64-bit OS.
                if (Environment.Is64BitOperatingSystem)
                {
                    using (var uninstallKey = registryKey.OpenSubKey(Wow64UninstallKeyPath))
                    {
                        if (uninstallKey != null)
                        {
                            productCode = GetProductCodeInternal(displayName, uninstallKey);

                            if (productCode != null)
                            {
                                return productCode;
                            }
                        }
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// レジストリキーの製品の表示名から、製品コードを取得する。
        /// </summary>
        /// <returns>
        /// 存在する場合は GUID 形式の文字列。存在しない場合は null。
        /// </returns>
        private static string GetProductCodeInternal(string displayName, RegistryKey uninstallKey)
        {
            // Windows Installer names each product's Uninstall subkey after its product code, so
            // the matching subkey name is returned as the code.
            foreach (var subkeyName in uninstallKey.GetSubKeyNames())
            {
                using (var subkey = uninstallKey.OpenSubKey(subkeyName))
                {
                    // A missing DisplayName becomes an empty string, and a non-string value
                    // becomes null through "as". string.Compare with ignoreCase true then matches
                    // only names that are equal apart from case.
                    var keyDisplayName = subkey.GetValue("DisplayName", string.Empty) as string;
                    if (string.Compare(displayName, keyDisplayName, true) == 0)
                    {
                        return subkeyName;
                    }
                }
            }

            return null;
        }

        #endregion
    }

    #endregion
}

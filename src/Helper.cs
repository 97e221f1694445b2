/*
 * Sets up and starts the CefSharp browser runtime for a WinForms program, using a CEF folder found
 * under the program's base directory. A caller can use IsCefSubprocess to tell a CEF child process
 * from the main one. CheckStartupPath copies the core runtime and the executable into
 * StartupPath\CEF\<folder name> and starts that copy. InitializeCefLibraryHandle loads libcef.dll,
 * and InitializeCef fills the settings and calls Cef.Initialize. UserAgent and ProxyServer are
 * read inside InitializeCef, so they only take effect if set before it runs.
 */
namespace Braterix.Cefsharp
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using Microsoft.VisualBasic;
    using global::CefSharp;

    public class Helper
    {
        public static string CEFVersion = "108.4.130";

        public static string UserAgent { get; set; }

        public static string ProxyServer { get; set; }

        /// <summary>
        /// Only the catch in InitializeCef sets this flag, and nothing here clears it again.
        /// </summary>
        public static bool IsCoreRuntimeError = false;

        /// <summary>
        /// Holding the handle in a static field keeps the object reachable for the life of the
        /// process.
        /// </summary>
        public static CefLibraryHandle libraryHandle;

        /// <summary>
        /// 判断当前进程是否为CEF子进程（命令行带有locales或resources目录参数）。
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public static bool IsCefSubprocess(string[] args)
        {
            // An empty array returns false.
            if (args.Length != 0)
            {
                foreach (var arg in args)
                {
                    // Matching by prefix also catches the "--switch=value" form. These are the
                    // locale and resource path switches that InitializeCef sets, which matters
                    // when this executable is itself used as the subprocess.
                    if (arg.StartsWith("--locales-dir-path") || arg.StartsWith("--resources-dir-path"))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true only when it has started a relaunched copy. It returns false when already
        /// running from the copy, when the runtime is not found, or after an error.
        /// </summary>
        public static bool CheckStartupPath(string CEFPath, string[] args)
        {
            try
            {
                string oldPath = Path.Combine(CEFPath, "CefSharp.Core.Runtime.dll");
                string newPath = Path.Combine(Application.StartupPath, "CEF", Path.GetFileName(CEFPath), "CefSharp.Core.Runtime.dll");
                // Only folder names are compared. For example, with CEFPath "x64" and StartupPath
                // C:\App\CEF\x64, the names match, and the current directory becomes C:\App\, two
                // levels up. Relative paths such as the Config log path in InitializeCef then
                // resolve against that folder.
                if (Path.GetFileName(CEFPath) == Path.GetFileName(Application.StartupPath))
                {
                    Environment.CurrentDirectory = Path.GetFullPath(Path.Combine(Application.StartupPath, "../../"));
                    return false;
                }
                // A relative CEFPath resolves against the current directory here, not against
                // BaseDirectory as in InitializeCef. If the runtime is absent, nothing is
                // relaunched.
                if (File.Exists(oldPath))
                {
                    if (!Directory.Exists(Path.GetDirectoryName(newPath)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(newPath));
                    }
                    // A runtime copied on an earlier run is kept and not overwritten.
                    if (File.Exists(oldPath) && !File.Exists(newPath))
                    {
                        File.Copy(oldPath, newPath, true);
                    }

                    var newfileName = Path.Combine(Path.GetDirectoryName(newPath), Path.GetFileName(Application.ExecutablePath));
                    try
                    {
                        // A failed copy is ignored, so a copy of the executable left by an earlier
                        // run is started instead, if one exists.
                        File.Copy(Application.ExecutablePath, newfileName, true);
                    }
                    catch (Exception)
                    {
                    }

                    using (Process newProcess = new Process())
                    {
                        if (args.Length != 0)
                        {
                            // Each argument is wrapped in quotes so paths with spaces survive the
                            // relaunch, and its trailing backslashes are doubled so they do not
                            // escape the closing quote; an argument that itself holds a quote is
                            // passed through unescaped.
                            newProcess.StartInfo.Arguments = "\"" + string.Join("\" \"", args.Select(arg => arg + new string('\\', arg.Length - arg.TrimEnd('\\').Length))) + "\"";
                        }
                        newProcess.StartInfo.FileName = newfileName;
                        // The relaunched copy runs with the original startup folder as its working
                        // directory.
                        newProcess.StartInfo.WorkingDirectory = Application.StartupPath;
                        newProcess.Start();
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                // After the message, control falls through to return false.
                MessageBox.Show(ex.Message + ex.StackTrace, Application.ProductName);
            }
            return false;
        }


        #region CefLibraryHandle
        /// <summary>
        /// These values mirror the Win32 LoadLibraryEx flag bits and can be combined bitwise.
        /// </summary>
        public enum LoadLibraryFlags : uint
        {
            DONT_RESOLVE_DLL_REFERENCES = 0x1,
            LOAD_IGNORE_CODE_AUTHZ_LEVEL = 0x10,
            LOAD_LIBRARY_AS_DATAFILE = 0x2,
            LOAD_LIBRARY_AS_DATAFILE_EXCLUSIVE = 0x40,
            LOAD_LIBRARY_AS_IMAGE_RESOURCE = 0x20,
            LOAD_WITH_ALTERED_SEARCH_PATH = 0x8,
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hReservedNull, LoadLibraryFlags dwFlags);

        public static bool InitializeCefLibraryHandle(string CEFPath)
        {
            // The path is built from BaseDirectory, so a relative CEFPath does not depend on the
            // current directory. Each call replaces the handle held in the field.
            libraryHandle = new CefLibraryHandle(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.Combine(CEFPath, "libcef.dll")));
            return !libraryHandle.IsInvalid;
        }

        #endregion

        /// <summary>
        /// NoInlining keeps this method a separate JIT unit, so the CefSharp types it uses are
        /// resolved when it is compiled, not in its caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoOptimization | MethodImplOptions.NoInlining)]
        public static bool InitializeCef(string CEFPath, string cookiepath, CefSettingsBase settings, bool BrowserSubprocessPathIsExecutablePath = false)
        {
            bool IsInitialized = false;
            try
            {
                string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.Combine(CEFPath, "CefSharp.BrowserSubprocess.exe"));
                string locales = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.Combine(CEFPath, "locales"));
                string resources = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CEFPath);
                // When true, this program's own executable acts as the CEF subprocess, which pairs
                // with IsCefSubprocess.
                if (BrowserSubprocessPathIsExecutablePath)
                {
                    fileName = Application.ExecutablePath;
                }

                settings.ResourcesDirPath = resources;
                settings.BrowserSubprocessPath = fileName;
                settings.LocalesDirPath = locales;
                settings.Locale = "zh-CN";
                settings.CachePath = cookiepath;
                settings.MultiThreadedMessageLoop = true;
                settings.PersistSessionCookies = true;
                settings.ExternalMessagePump = false;
                // This follows Environment.CurrentDirectory, which CheckStartupPath may have moved
                // back to the original folder.
                settings.LogFile = Path.Combine(Environment.CurrentDirectory, "Config", "debug.log");
                settings.SetOffScreenRenderingBestPerformanceArgs();

                if (!string.IsNullOrEmpty(Helper.UserAgent))
                {
                    settings.UserAgent = UserAgent;
                }

                // 设置代理加入命令行
                if (!string.IsNullOrEmpty(Helper.ProxyServer))
                {
                    settings.CefCommandLineArgs.Add("proxy-server", Helper.ProxyServer);
                }

                Cef.EnableHighDPISupport();
                // This turns off the WinForms cross-thread access check for the whole process.
                Control.CheckForIllegalCrossThreadCalls = false;

                // 程序初始化清除cookies
                if (!string.IsNullOrEmpty(Interaction.GetSetting(Application.ProductName, "MainWindow", "deletecookies", "")) && Directory.Exists(cookiepath))
                {
                    foreach (var item in Directory.GetFiles(cookiepath))
                    {
                        File.Delete(item);
                    }

                    Interaction.SaveSetting(Application.ProductName, "MainWindow", "deletecookies", "");
                }

                // 如Cookies目录不存在,则创建
                if (!Directory.Exists(cookiepath))
                {
                    Directory.CreateDirectory(cookiepath);
                }

                // Passing false skips CefSharp's dependency check. A failed start leaves the
                // result false.
                IsInitialized = Cef.Initialize(settings, false);
            }
            catch (Exception ex)
            {
                // The failure is recognised only by the assembly name appearing in the message
                // text.
                if (ex.Message.Contains("CefSharp.Core.Runtime"))
                {
                    IsCoreRuntimeError = true;
                }
                MessageBox.Show(ex.Message + ex.StackTrace, Application.ProductName);
            }
            return IsInitialized;
        }
    }
}

// Stand-in for CefSharp 108.4.130, which no registry here serves and whose runtime
// (CefSharp.Core.Runtime, libcef) is Windows-only: it holds only what Braterix.Cefsharp
// calls, keeps the settings it is given and starts no browser engine.
namespace CefSharp
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;

    public class CefLibraryHandle : SafeHandle
    {
        private readonly bool loaded;

        /// <summary>
        /// The real handle loads the library with the Windows loader; here the library counts
        /// as loaded when its file exists.
        /// </summary>
        public CefLibraryHandle(string path) : base(IntPtr.Zero, true)
        {
            loaded = File.Exists(path);
        }

        public override bool IsInvalid => !loaded;

        protected override bool ReleaseHandle()
        {
            return true;
        }
    }

    public class CefSettingsBase
    {
        public string ResourcesDirPath { get; set; }

        public string BrowserSubprocessPath { get; set; }

        public string LocalesDirPath { get; set; }

        public string Locale { get; set; }

        public string CachePath { get; set; }

        public string LogFile { get; set; }

        public string UserAgent { get; set; }

        public bool MultiThreadedMessageLoop { get; set; }

        public bool PersistSessionCookies { get; set; }

        public bool ExternalMessagePump { get; set; }

        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();

        public void SetOffScreenRenderingBestPerformanceArgs()
        {
            CefCommandLineArgs.Add("disable-gpu", "1");
            CefCommandLineArgs.Add("disable-gpu-compositing", "1");
            CefCommandLineArgs.Add("enable-begin-frame-scheduling", "1");
            CefCommandLineArgs.Add("disable-gpu-vsync", "1");
        }
    }

    public static class Cef
    {
        public static void EnableHighDPISupport()
        {
        }

        /// <summary>
        /// Fails as the CLR does when CefSharp.Core.Runtime.dll is not beside the executable.
        /// </summary>
        public static bool Initialize(CefSettingsBase settings, bool performDependencyCheck)
        {
            string runtime = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CefSharp.Core.Runtime.dll");
            if (!File.Exists(runtime))
            {
                throw new FileNotFoundException("Could not load file or assembly 'CefSharp.Core.Runtime' or one of its dependencies.", runtime);
            }

            return true;
        }
    }
}

/*
 * Console program that drives Helper's startup sequence and prints what it produces. It exits
 * early when launched as a CEF helper process. Otherwise it resolves the CEF folder and lets
 * CheckStartupPath relaunch from that folder. It then loads libcef, initializes CEF with a Cookies
 * cache under the working directory, and prints the resulting settings.
 */
namespace Braterix.Cefsharp.Example
{
    using System;
    using System.IO;
    using global::CefSharp;

    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // According to the tests, only --resources-dir-path or --locales-dir-path marks a
            // helper process, so { "--type=renderer", "--lang=zh-CN" } continues as a normal
            // launch.
            if (Helper.IsCefSubprocess(args))
            {
                Console.WriteLine("CEF subprocess");
                return;
            }

            // args[0] is made absolute before CheckStartupPath can change the working directory;
            // without it the path falls back to CEF/<CEFVersion> under the current directory.
            string cefPath = args.Length != 0 ? Path.GetFullPath(args[0]) : Path.Combine(Environment.CurrentDirectory, "CEF", Helper.CEFVersion);
            // True means a copy was started from the CEF folder with the same arguments, so this
            // instance must not initialize CEF as well.
            if (Helper.CheckStartupPath(cefPath, args))
            {
                Console.WriteLine("Restarted from the CEF folder");
                return;
            }

            foreach (var arg in args)
            {
                Console.WriteLine("Argument: [" + arg + "]");
            }
            Console.WriteLine("Working directory: " + Environment.CurrentDirectory);
            // The tests show this is true only when libcef.dll exists in cefPath.
            Console.WriteLine("InitializeCefLibraryHandle: " + Helper.InitializeCefLibraryHandle(cefPath));

            var settings = new CefSettingsBase();
            Console.WriteLine("InitializeCef: " + Helper.InitializeCef(cefPath, Path.Combine(Environment.CurrentDirectory, "Cookies"), settings));
            Console.WriteLine("IsCoreRuntimeError: " + Helper.IsCoreRuntimeError);
            Console.WriteLine("ResourcesDirPath: " + settings.ResourcesDirPath);
            Console.WriteLine("LocalesDirPath: " + settings.LocalesDirPath);
            Console.WriteLine("BrowserSubprocessPath: " + settings.BrowserSubprocessPath);
            Console.WriteLine("Locale: " + settings.Locale);
            Console.WriteLine("CachePath: " + settings.CachePath);
            Console.WriteLine("LogFile: " + settings.LogFile);
            Console.WriteLine("UserAgent: " + settings.UserAgent);
            foreach (var arg in settings.CefCommandLineArgs)
            {
                Console.WriteLine("CefCommandLineArgs: " + arg.Key + "=" + arg.Value);
            }
        }
    }
}

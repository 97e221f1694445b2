/*
 * Tests for Helper's static startup methods: subprocess detection, relaunching from the CEF
 * folder, loading libcef, and filling CefSettingsBase. Each test builds its files under a random
 * temp folder through Folder. Helper's statics, the working directory and a
 * CefSharp.Core.Runtime.dll beside the test binaries are process-wide, so Dispose restores them
 * after every test. The relaunch test runs the built example under mono and checks its printed
 * output.
 */
namespace Braterix.Cefsharp.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Windows.Forms;
    using Microsoft.VisualBasic;
    using global::CefSharp;
    using Xunit;

    public class HelperTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own random folder.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string runtime = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CefSharp.Core.Runtime.dll");
        private readonly string currentDirectory = Environment.CurrentDirectory;

        /// <summary>
        /// Tests change the working directory, write the runtime file and set Helper's static
        /// UserAgent and ProxyServer; undoing this keeps later tests independent of earlier ones.
        /// </summary>
        public void Dispose()
        {
            Environment.CurrentDirectory = currentDirectory;
            File.Delete(runtime);
            Helper.UserAgent = null;
            Helper.ProxyServer = null;
            if (Directory.Exists(temp))
            {
                Directory.Delete(temp, true);
            }
        }

        /// <summary>
        /// Files are written empty because the checks tested here look only at whether files exist.
        /// </summary>
        private string Folder(string name, params string[] files)
        {
            var folder = Path.Combine(temp, name);
            Directory.CreateDirectory(folder);
            foreach (var file in files)
            {
                File.WriteAllText(Path.Combine(folder, file), "");
            }
            return folder;
        }

        [Fact]
        public void IsCefSubprocessTellsHelperProcessesByTheirSwitches()
        {
            Assert.True(Helper.IsCefSubprocess(new[] { "--type=renderer", "--locales-dir-path=locales" }));
            Assert.True(Helper.IsCefSubprocess(new[] { "--resources-dir-path=cef" }));
            Assert.False(Helper.IsCefSubprocess(new[] { "--type=renderer", "--lang=zh-CN" }));
            Assert.False(Helper.IsCefSubprocess(new string[0]));
        }

        [Fact]
        public void CheckStartupPathRelaunchesTheExampleFromItsCefFolder()
        {
            var output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // For output root/tests/bin/Debug/net48, four Parent steps reach root, giving
            // root/example/bin/Debug/net48 for the example build.
            var example = Path.Combine(output.Parent.Parent.Parent.Parent.FullName, "example", "bin", output.Parent.Name, output.Name);
            var app = Path.Combine(temp, "app");
            foreach (var file in Directory.GetFiles(example, "*", SearchOption.AllDirectories))
            {
                // Substring keeps the path relative to the example folder, so subfolders are
                // recreated under app.
                var target = app + file.Substring(example.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            var cef = Folder("108.4.130", "CefSharp.Core.Runtime.dll", "libcef.dll");

            // The expected outcome is that Example.exe and the runtime end up in
            // app/CEF/108.4.130, the copy runs with app as its working directory, and the
            // arguments are passed on.
            var start = new ProcessStartInfo("mono", $"\"{app}/Example.exe\" \"{cef}\" \"an argument\"") { UseShellExecute = false, RedirectStandardOutput = true };
            string printed;
            using (var process = Process.Start(start))
            {
                printed = process.StandardOutput.ReadToEnd();
            }

            Assert.True(File.Exists(Path.Combine(app, "CEF", "108.4.130", "CefSharp.Core.Runtime.dll")));
            Assert.True(File.Exists(Path.Combine(app, "CEF", "108.4.130", "Example.exe")));
            Assert.Contains("Argument: [an argument]", printed);
            // Including the newline makes the working directory match exactly rather than as a
            // prefix of a longer path.
            Assert.Contains("Working directory: " + app + Environment.NewLine, printed);
            Assert.Contains("InitializeCef: True", printed);
        }

        [Fact]
        public void CheckStartupPathStartsNoCopyWithoutRuntimeAndMovesTheCopyToTheApplicationRoot()
        {
            // Without CefSharp.Core.Runtime.dll in the folder, no copy is made in the startup
            // path.
            Assert.False(Helper.CheckStartupPath(Folder("108.4.130", "libcef.dll"), new string[0]));
            Assert.False(Directory.Exists(Path.Combine(Application.StartupPath, "CEF", "108.4.130")));

            // A folder named like the startup directory leads to the working directory being moved
            // two levels above the startup path.
            Assert.False(Helper.CheckStartupPath(Folder(Path.GetFileName(Application.StartupPath)), new string[0]));
            Assert.Equal(Path.GetFullPath(Path.Combine(Application.StartupPath, "../..")), Environment.CurrentDirectory);
        }

        [Fact]
        public void InitializeCefLibraryHandleNeedsLibcef()
        {
            Assert.True(Helper.InitializeCefLibraryHandle(Folder("with", "libcef.dll")));
            Assert.False(Helper.InitializeCefLibraryHandle(Folder("without")));
        }

        [Fact]
        public void InitializeCefFillsTheSettingsAndCreatesTheCookieFolder()
        {
            // Cef.Initialize only checks that the runtime file exists beside the binaries, so an
            // empty file lets initialization succeed; Dispose deletes it.
            File.WriteAllText(runtime, "");
            var cookies = Path.Combine(temp, "Cookies");
            var settings = new CefSettingsBase();
            // A relative CEF path is resolved against the base directory, not the working
            // directory.
            Assert.True(Helper.InitializeCef("CEF/108.4.130", cookies, settings));
            var cef = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CEF/108.4.130");
            Assert.Equal(cef, settings.ResourcesDirPath);
            Assert.Equal(Path.Combine(cef, "locales"), settings.LocalesDirPath);
            Assert.Equal(Path.Combine(cef, "CefSharp.BrowserSubprocess.exe"), settings.BrowserSubprocessPath);
            Assert.Equal("zh-CN", settings.Locale);
            Assert.Equal(cookies, settings.CachePath);
            Assert.Equal(Path.Combine(Environment.CurrentDirectory, "Config", "debug.log"), settings.LogFile);
            Assert.Null(settings.UserAgent);
            Assert.False(settings.CefCommandLineArgs.ContainsKey("proxy-server"));
            Assert.True(Directory.Exists(cookies));

            Helper.UserAgent = "Test agent";
            Helper.ProxyServer = "localhost:3128";
            settings = new CefSettingsBase();
            // With the fourth argument true, the executable itself serves as the browser
            // subprocess instead of CefSharp.BrowserSubprocess.exe.
            Assert.True(Helper.InitializeCef("CEF/108.4.130", cookies, settings, true));
            Assert.Equal(Application.ExecutablePath, settings.BrowserSubprocessPath);
            Assert.Equal("Test agent", settings.UserAgent);
            Assert.Equal("localhost:3128", settings.CefCommandLineArgs["proxy-server"]);
        }

        [Fact]
        public void InitializeCefDeletesTheCookiesWhenTheSettingAsks()
        {
            File.WriteAllText(runtime, "");
            var cookies = Folder("Cookies", "Cookies");
            // The test host has no entry assembly, so under Mono Application.ProductName names the
            // calling assembly: Helper reads the setting under its own assembly's product name.
            var product = typeof(Helper).Assembly.GetCustomAttribute<AssemblyProductAttribute>().Product;
            // Sets the deletecookies flag under MainWindow; the checks below expect the files to
            // be deleted and the flag to be reset to an empty string.
            Interaction.SaveSetting(product, "MainWindow", "deletecookies", "1");
            Assert.True(Helper.InitializeCef("CEF/108.4.130", cookies, new CefSettingsBase()));
            Assert.Empty(Directory.GetFiles(cookies));
            Assert.Equal("", Interaction.GetSetting(product, "MainWindow", "deletecookies", "unset"));
        }

        [Fact]
        public void InitializeCefFlagsAMissingCoreRuntime()
        {
            // No runtime file exists here, so any form opened during the failing call is closed
            // every 500 ms to keep the test from blocking.
            var timer = new Timer { Interval = 500 };
            timer.Tick += (sender, e) => Application.OpenForms.Cast<Form>().ToList().ForEach(form => form.Close());
            timer.Start();
            Assert.False(Helper.InitializeCef("CEF/108.4.130", Path.Combine(temp, "Cookies"), new CefSettingsBase()));
            timer.Stop();
            Assert.True(Helper.IsCoreRuntimeError);
        }
    }
}

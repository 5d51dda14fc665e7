/*
 * Runs the built patch exe under mono inside a throwaway folder and checks what it leaves behind.
 * Each test lays out a package with MakePackage, fakes installed products with Register, then
 * calls Run, which points mono's registry, data folder, PATH and locale into that folder and
 * dismisses any message box until the process exits. The checks read the exit code, the text the
 * stub tools wrote to standard output, the registry files, the data folders and the package's logs
 * folder. Dispose deletes the whole folder after each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace RALNONO.Ge.Deployment.Patch.InstallShield.Tests
{
    /// <summary>
    /// Runs the built exe under mono from a package folder, as a user does, and presses OK on its message boxes.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Climbs from the test's output folder (tests/bin/Debug/&lt;framework&gt;/) four levels to
        /// the repository root, where the built exe and the stubs folder are found.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

        /// <summary>
        /// Each test instance gets its own fresh temp folder, so tests do not share registry or
        /// package state.
        /// </summary>
        private readonly string work = Directory.CreateTempSubdirectory().FullName;

        private string Package => Path.Combine(work, "package");

        /// <summary>
        /// Where Register writes uninstall entries under the default key; RegistryText reads below
        /// here.
        /// </summary>
        private string Uninstall => Path.Combine(work, "reg/LocalMachine/software/microsoft/windows/currentversion/uninstall");

        public void Dispose()
        {
            Directory.Delete(work, true);
        }

        [Theory]
        [InlineData(null, null, null)]
        [InlineData("Other Product", "2.1.0", "2.0.1")]
        [InlineData("PatternMagic II", "2.1.0", null)]
        [InlineData("PatternMagic II", "2.1.0", "1.5.0")]
        [InlineData("PatternMagic II", "2.1.0", "2.1.0")]
        public void Refuses_a_package_that_does_not_fit(string product, string version, string installedVersion)
        {
            // The cases: no Setup.ini at all, a different product installed, the product not
            // installed, and the product installed at 1.5.0 or at the package's own version; each
            // must be turned away.
            MakePackage(product, version);
            if (installedVersion != null)
            {
                Register("{12345678-0000-0000-0000-000000000001}", product, installedVersion);
            }

            var registry = RegistryText();

            // No output means no stub tool was started; the registry must match the snapshot taken
            // before the run.
            var result = Run();

            Assert.True(result.ShownMessage);
            Assert.Equal(0, result.ExitCode);
            Assert.Equal(string.Empty, result.Output);
            Assert.Equal(registry, RegistryText());
            // GetFiles throws if the logs folder is missing, so this also needs the program to
            // create it; any log written must be empty.
            Assert.Equal(string.Empty, string.Concat(Directory.GetFiles(Path.Combine(Package, "logs")).Select(File.ReadAllText)));
        }

        [Theory]
        [InlineData("software/microsoft", "C.UTF-8", "/L1033")]
        [InlineData("software/wow6432node/microsoft", "C.UTF-8", "/L1033")]
        [InlineData("software/microsoft", "ja_JP.UTF-8", "/L1041")]
        public void Patches_the_installed_older_version_and_starts_it(string key, string lang, string languageOption)
        {
            MakePackage("PatternMagic II", "2.1.0");
            // Registered under the given key to check both the 64-bit and the WOW6432Node
            // uninstall locations.
            Register("{12345678-0000-0000-0000-000000000201}", "PatternMagic II", "2.0.1", key);
            var data = Path.Combine(work, "data", "Toray Advanced Computer Solution, Inc");
            // A file one level down in the old version's data folder must reappear under the new
            // version's folder.
            Directory.CreateDirectory(Path.Combine(data, "2.0.1", "sub"));
            File.WriteAllText(Path.Combine(data, "2.0.1", "sub", "user.dat"), "user data");

            var result = Run(lang);

            Assert.False(result.ShownMessage);
            Assert.Equal(0, result.ExitCode);
            // The old product's uninstall entry must be gone and a 2.1.0 entry present.
            Assert.False(Directory.Exists(Path.Combine(work, "reg/LocalMachine", key, "windows/currentversion/uninstall/{12345678-0000-0000-0000-000000000201}")));
            Assert.Contains(">2.1.0<", RegistryText());
            Assert.Equal("user data", File.ReadAllText(Path.Combine(data, "2.1.0", "sub", "user.dat")));
            Assert.Contains("msiexec.exe: removed {12345678-0000-0000-0000-000000000201} (/X{12345678-0000-0000-0000-000000000201} /qn)", result.Output);
            // The language option depends only on LANG, so the C and Japanese locales must yield
            // different Setup.exe switches.
            Assert.Contains($"({languageOption} /v /qr)", result.Output);
            Assert.Contains("EXPLORER.EXE: opened " + Path.Combine(Package, "x64", "Product", "PatternMagicII.exe"), result.Output);
        }

        [Fact]
        public void Logs_a_failed_setup_and_keeps_the_newest_100_logs()
        {
            MakePackage("PatternMagic II", "2.1.0");
            Register("{12345678-0000-0000-0000-000000000201}", "PatternMagic II", "2.0.1");
            // A shell script that exits with 3 makes setup fail, and the message must carry that
            // code.
            File.WriteAllText(Path.Combine(Package, "x64", "Setup.exe"), "#!/bin/sh\nexit 3\n");
            var logs = Directory.CreateDirectory(Path.Combine(Package, "logs")).FullName;
            // Names sort by number, so 000 to 102 are oldest first; the run leaves 101 files, 100
            // of the older ones plus its new log, so exactly the three oldest (000 to 002) are
            // removed.
            for (var i = 0; i < 103; i++)
            {
                File.WriteAllText(Path.Combine(logs, $"20200101000{i:000}.log"), string.Empty);
            }

            var result = Run();

            Assert.True(result.ShownMessage);
            Assert.Equal(0, result.ExitCode);
            Assert.False(File.Exists(Path.Combine(logs, "20200101000002.log")));
            Assert.True(File.Exists(Path.Combine(logs, "20200101000003.log")));
            Assert.Equal(101, Directory.GetFiles(logs, "*.log").Length);
            Assert.Contains("An error occurred while installing PatternMagic II. (Exit code: 3)", string.Concat(Directory.GetFiles(logs).Select(File.ReadAllText)));
        }

        /// <summary>
        /// Lays out a package: the exe, and unless product is null x64/Setup.ini, the Setup.exe stand-in and the product files.
        /// </summary>
        private void MakePackage(string product, string version)
        {
            Directory.CreateDirectory(Path.Combine(Package, "x64", "Product"));
            File.Copy(Path.Combine(Root, "src/InstallShieldPatch/bin/Debug/net48/InstallShieldPatch.exe"), Path.Combine(Package, "InstallShieldPatch.exe"));
            if (product != null)
            {
                File.WriteAllText(Path.Combine(Package, "x64", "Setup.ini"), $"[Startup]\nProduct={product}\nProductVersion={version}\n");
                File.Copy(Path.Combine(Root, "stubs", "Setup.exe"), Path.Combine(Package, "x64", "Setup.exe"));
                File.WriteAllText(Path.Combine(Package, "x64", "Product", "PatternMagicII.exe"), string.Empty);
            }
        }

        private void Register(string code, string product, string version, string key = "software/microsoft")
        {
            var dir = Path.Combine(work, "reg/LocalMachine", key, "windows/currentversion/uninstall", code);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "values.xml"), $"<values><value name=\"DisplayName\" type=\"string\">{product}</value><value name=\"DisplayVersion\" type=\"string\">{version}</value></values>");
        }

        private string RegistryText()
        {
            // Joins each values.xml path with its contents in sorted order, so two snapshots
            // compare equal only when no entry was added, removed or changed.
            return Directory.Exists(Uninstall) ? string.Join("\n", Directory.GetFiles(Uninstall, "values.xml", SearchOption.AllDirectories).Order().Select(file => file + File.ReadAllText(file))) : string.Empty;
        }

        private (int ExitCode, string Output, bool ShownMessage) Run(string lang = "C.UTF-8")
        {
            // Only standard output is redirected; the stub tools report what they were asked to do
            // there.
            var info = new ProcessStartInfo("mono", Path.Combine(Package, "InstallShieldPatch.exe")) { RedirectStandardOutput = true };
            // Stubs go first on PATH so they are found before any real tool of the same name.
            info.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            info.Environment["MONO_IOMAP"] = "all";
            // Mono keeps its registry as files under this folder, which is why Register can write
            // values.xml directly.
            info.Environment["MONO_REGISTRY_PATH"] = Path.Combine(work, "reg");
            info.Environment["XDG_DATA_HOME"] = Path.Combine(work, "data");
            info.Environment["LANG"] = lang;

            using (var process = Process.Start(info))
            {
                // Reading starts at once and runs alongside the wait loop, so a full pipe cannot
                // block the child.
                var output = process.StandardOutput.ReadToEndAsync();
                var shownMessage = false;
                var deadline = DateTime.Now.AddMinutes(1);
                // Polls every half second; a run taking over a minute is killed with its child
                // processes and fails the test.
                while (!process.WaitForExit(500))
                {
                    if (DateTime.Now > deadline)
                    {
                        process.Kill(true);
                        Assert.Fail("The program did not exit.");
                    }

                    // Looks for a visible window titled exactly InstallShield Patch and takes the
                    // first id; an empty first line means none is shown.
                    var id = Xdotool("search", "--onlyvisible", "--name", "^InstallShield Patch$").Split('\n')[0];
                    if (id != string.Empty)
                    {
                        // Focuses the box and presses Return to accept it, and records that a
                        // message was shown.
                        Xdotool("windowfocus", "--sync", id, "key", "Return");
                        shownMessage = true;
                    }
                }

                return (process.ExitCode, output.Result, shownMessage);
            }
        }

        private static string Xdotool(params string[] args)
        {
            var info = new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true };
            using (var process = Process.Start(info))
            {
                var output = process.StandardOutput.ReadToEnd();
                // Output is read to the end before waiting, so the wait cannot stall on a full
                // pipe.
                process.WaitForExit();
                return output;
            }
        }
    }
}

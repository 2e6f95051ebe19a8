/*
 * Runs Start.exe under mono in a fresh temporary folder for each test. The constructor copies
 * Start.exe there and creates modules/Old. Each test then lays out modules, updates and a copy of
 * OutfitTool.exe, runs Start with arguments, and checks the files, start.log and the arguments.txt
 * that the started program writes. Dispose removes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the built Start.exe under Mono in a temporary base folder laid out by each test.
    /// </summary>
    public class StartTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own random folder.
        /// </summary>
        readonly string _baseDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string _standIn = Path.Combine(AppContext.BaseDirectory, "OutfitTool.exe");

        public StartTests()
        {
            Directory.CreateDirectory(_baseDir);
            // Start runs from _baseDir, and every check below is relative to that folder.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Start.exe"), In("Start.exe"));
            Write("modules/Old/old.dll");
        }

        public void Dispose()
        {
            Directory.Delete(_baseDir, true);
        }

        string In(string relativePath)
        {
            return Path.Combine(_baseDir, relativePath);
        }

        void Write(string relativePath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(In(relativePath)));
            // The content is the relative path itself, so each file is non-empty and tells which
            // path it came from.
            File.WriteAllText(In(relativePath), relativePath);
        }

        int RunStart(string arguments)
        {
            // The Start.exe path is quoted because the temp path may contain spaces. The arguments
            // go through unchanged, so each test controls its own quoting.
            using (Process process = Process.Start(new ProcessStartInfo("mono", $"\"{In("Start.exe")}\" {arguments}") { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Waits up to the given time for the stand-in's arguments file; null when it never comes.
        /// </summary>
        string[] WaitForArguments(int milliseconds)
        {
            string fileName = In("arguments.txt");
            // This polls every 100 ms, and the check at waited == milliseconds is included. The
            // Length check skips a file that exists but has not been written yet.
            for (int waited = 0; waited <= milliseconds; waited += 100)
            {
                if (File.Exists(fileName) && new FileInfo(fileName).Length > 0)
                    return File.ReadAllLines(fileName);
                Thread.Sleep(100);
            }
            return null;
        }

        [Fact]
        public void InstallsUpdatesAndRestartsMainProgramWithKeyValueArguments()
        {
            Write("modules/ModA/stale.dll");
            Write("updates/ModA/new.dll");
            Write("updates/ModA/data/new.txt");
            Directory.CreateDirectory(In("updates/OutfitTool"));
            File.Copy(_standIn, In("updates/OutfitTool/OutfitTool.exe"));
            Write("stray.txt");
            Write("settings.yaml");

            // The tokens are delete_module=Old, name=two words, quote=say "hi", flag and a=b=c.
            // The assertion below expects only the two single-'=' pairs other than delete_module
            // to reach the main program.
            Assert.Equal(0, RunStart("delete_module=Old \"name=two words\" \"quote=say \\\"hi\\\"\" flag a=b=c"));

            Assert.Equal(new[] { "name=two words", "quote=say \"hi\"" }, WaitForArguments(20000));
            Assert.False(Directory.Exists(In("modules/Old")));
            // Ordinal order puts data/new.txt before new.dll. stale.dll must be gone, so the
            // module folder is replaced rather than merged.
            Assert.Equal(new[] { In("modules/ModA/data/new.txt"), In("modules/ModA/new.dll") },
                Directory.GetFiles(In("modules/ModA"), "*", SearchOption.AllDirectories).OrderBy(name => name, StringComparer.Ordinal));
            Assert.False(File.Exists(In("stray.txt")));
            Assert.True(File.Exists(In("settings.yaml")));
            Assert.Empty(Directory.GetFileSystemEntries(In("updates")));
            Assert.Contains("Starting main program", File.ReadAllText(In("start.log")));
        }

        [Fact]
        public void KeepsStagedUpdatesWhoseOldFilesStayLocked()
        {
            Write("updates/ModA/new.dll");
            Directory.CreateDirectory(In("updates/OutfitTool"));
            File.Copy(_standIn, In("updates/OutfitTool/OutfitTool.exe"));
            Write("modules/ModA/old.dll");
            Write("locked.txt");
            // An immutable file stands for one held open by a running program: it can't be deleted.
            Process.Start("chattr", $"+i \"{In("modules/ModA/old.dll")}\" \"{In("locked.txt")}\"").WaitForExit();
            // The finally block lifts the immutable flag even when the run fails; otherwise
            // Dispose could not delete the folder.
            try
            {
                Assert.Equal(0, RunStart("key=value"));
            }
            finally
            {
                Process.Start("chattr", $"-i \"{In("modules/ModA/old.dll")}\" \"{In("locked.txt")}\"").WaitForExit();
            }

            // The main program still starts, and the staged files stay in updates for a later run.
            Assert.Equal(new[] { "key=value" }, WaitForArguments(2000));
            Assert.True(File.Exists(In("updates/ModA/new.dll")));
            Assert.True(File.Exists(In("updates/OutfitTool/OutfitTool.exe")));
        }

        [Fact]
        public void WithoutUpdatesFolderDeletesModulesAndDoesNotStartMainProgram()
        {
            File.Copy(_standIn, In("OutfitTool.exe"));
            Write("modules/Old2/old.dll");

            Assert.Equal(0, RunStart("delete_module=Old delete_module=Old2 key=value"));

            Assert.False(Directory.Exists(In("modules/Old")));
            Assert.False(Directory.Exists(In("modules/Old2")));
            Assert.Contains("Module deleted Old", File.ReadAllText(In("start.log")));
            // There is no updates folder, so the test expects OutfitTool.exe never to run. The
            // poll then times out and returns null.
            Assert.Null(WaitForArguments(2000));
        }
    }
}

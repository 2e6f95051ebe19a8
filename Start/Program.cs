/*
 * Launcher that applies staged updates and then starts the main program. It keeps key=value
 * arguments and deletes the modules named by delete_module. For each folder under updates, it
 * either replaces the base directory contents (for the folder named OutfitTool) or replaces a
 * module folder under modules, copies the staged files in and removes the staged folder. Locked
 * files are handled by retry loops of up to 100 attempts 200 ms apart. The remaining arguments are
 * re-quoted and passed to OutfitTool.exe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace Start
{
    internal class Program
    {
        /// <summary>
        /// Set first in Main; every later step logs through it.
        /// </summary>
        private static ILoggerInterface _logger;
        
        static void Main(string[] args)
        {
            _logger = new FileLogger();

            _logger.Info("Parsing parameters");
            List<KeyValuePair<string, string>> allowedParams = new List<KeyValuePair<string, string>>();
            // Only arguments with exactly one '=' are kept; "a=b=c" and bare flags are dropped.
            // delete_module may be repeated, one module each.
            foreach (string param in args)
            {
                string[] split = param.Split('=');
                if (split.Length == 2)
                {
                    allowedParams.Add(new KeyValuePair<string, string>(split[0], split[1]));
                }
            }

            List<string> needRemove = new List<string>();
            Dictionary<string, string> safeParams = new Dictionary<string, string>();
            
            foreach (var pair in allowedParams)
            {
                if (pair.Key == "delete_module")
                {
                    _logger.Info($"Need to delete module {pair.Value}");
                    needRemove.Add(pair.Value);
                }
                else
                {
                    _logger.Info($"Found parameters {pair.Key} = {pair.Value}");
                    // Dictionary.Add throws on a repeated key, so passing the same
                    // non-delete_module key twice ends the launcher here.
                    safeParams.Add(pair.Key, pair.Value);    
                }
            }

            string baseDir = AppContext.BaseDirectory;
            string updateDir = Path.Combine(baseDir, "updates");
            string modulesDir = Path.Combine(baseDir, "modules");
            string programFileName = Path.Combine(baseDir, "OutfitTool.exe");
            // Only its file name, OutfitTool, is used: a staged folder with exactly that name
            // (case-sensitive) is treated as the main program.
            string mainModuleName = Path.Combine(baseDir, "OutfitTool");

            // Top-level names kept when the base directory is wiped for a main update, so the
            // modules, the staging folder, Start.exe and settings.yaml survive.
            List<string> safeMainDirectory = new List<string>()
            {
                "modules",
                "Start.exe",
                "updates",
                "settings.yaml",
            };

            // maxRetrySeconds / 0.2 is the double 100.0, so each retry loop allows up to 100
            // attempts with 200 ms sleeps between them, about 20 seconds in all.
            int maxRetrySeconds = 20;
            
            foreach (string moduleName in needRemove)
            {
                _logger.Info($"Deleting module {moduleName}...");
                string moduleDir = Path.Combine(modulesDir, moduleName);
                // A module name with no folder is skipped; once the retries run out, a
                // still-locked folder is left in place with only warnings logged.
                if (Directory.Exists(moduleDir))
                {
                    bool deleted = false;
                    int tryCount = 0;    
                    do
                    {
                        try
                        {
                            // A recursive delete fails while any file inside is held open, which
                            // is why it is retried.
                            Directory.Delete(moduleDir, true);
                            deleted = true;
                            _logger.Info($"Module deleted {moduleName}");    
                        }
                        catch
                        {
                            _logger.Warning("Module deletion error, waiting...");    
                            Thread.Sleep(200);
                            tryCount++;
                        }
                    } while (deleted == false && tryCount < maxRetrySeconds / 0.2);
                }
            }
            
            _logger.Info($"Checking directory {updateDir}...");
            if (Directory.Exists(updateDir))
            {
                string[] dirs = Directory.GetDirectories(updateDir);
                _logger.Info("Found subdirs " + dirs.Length);
                foreach (string moduleDir in dirs)
                {
                    _logger.Info("Checking module dir " + moduleDir);
                    // Takes the folder name only, e.g. updates/Foo gives Foo, which is also the
                    // target name under modules.
                    string moduleName = Path.GetFileName(moduleDir);
                    bool installed = true;
                    // Main-module case: wipe the base directory except safeMainDirectory, then
                    // copy the staged tree over it.
                    if (moduleName == Path.GetFileNameWithoutExtension(mainModuleName))
                    {
                        _logger.Info("Updating main module");

                        bool cleared = false;
                        int tryCount = 0;
                        do
                        {
                            _logger.Info("Clearing main directory");
                            cleared = ClearMainDirectory(baseDir, safeMainDirectory);
                            if (cleared == false)
                            {
                                _logger.Warning("Clearing main directory error, waiting...");    
                                Thread.Sleep(200);
                                tryCount++;
                            }
                        } while (!cleared && tryCount < maxRetrySeconds / 0.2);
                        // The copy below runs whether or not clearing succeeded; installed only
                        // decides whether the staged folder is removed afterwards.
                        installed = cleared;
                            
                        _logger.Info("Recursive copying main directory files");
                        DirectoryRecursiveCopy(moduleDir, baseDir);
                    }
                    else
                    {
                        _logger.Info($"Updating modules {moduleName}");
                        string targetDir = Path.Combine(modulesDir, moduleName);
                        // A module not yet installed skips deletion, so installed stays true and
                        // the copy simply creates the folder.
                        if (Directory.Exists(targetDir))
                        {
                            bool deleted = false;
                            int tryCount = 0;
                            do
                            {
                                try
                                {
                                    _logger.Info($"Deleting module {moduleName} directory");
                                    Directory.Delete(targetDir, true);
                                    deleted = true;
                                }
                                catch
                                {
                                    _logger.Warning($"Deleting module {moduleName} directory error, waiting...");    
                                    Thread.Sleep(200);
                                    tryCount++;
                                }
                            } while (deleted == false && tryCount < maxRetrySeconds / 0.2);
                            installed = deleted;
                        }

                        _logger.Info("Copying module files");
                        DirectoryRecursiveCopy(moduleDir, targetDir);
                    }
                    
                    // The staged folder is removed once installed, so the same update is not
                    // applied again on the next start; while old files stay locked it is kept for the
                    // next start. A lock here throws and stops the launcher before the restart.
                    if (installed)
                        Directory.Delete(moduleDir, true);
                    else
                        _logger.Error($"Old files of {moduleName} are still locked, the update stays staged");
                }

                // Runs only inside the updates-directory branch, after every staged folder has
                // been processed.
                ProcessStartInfo processStartInfo = new ProcessStartInfo(programFileName);
                processStartInfo.Arguments = DictionaryToString(safeParams);
                // Shell execute starts the program as a separate process; Main does not wait for
                // it and returns right after.
                processStartInfo.UseShellExecute = true;

                _logger.Info("Starting main program");

                Process.Start(processStartInfo);
            }
        }

        /// <summary>
        /// Rebuilds one command line from the kept parameters: each pair becomes key=value, quoted
        /// as a whole when needed, joined by single spaces in the dictionary's enumeration order.
        /// </summary>
        static string DictionaryToString(Dictionary<string, string> dict)
        {
            List<string> stringParts = new List<string>();
            foreach (var pair in dict)
            {
                stringParts.Add(QuoteArgument($"{pair.Key}={pair.Value}"));
            }
            return String.Join(" ", stringParts);
        }

        static string QuoteArgument(string argument)
        {
            // Plain non-empty arguments pass unchanged; an empty one falls through and becomes a
            // pair of quotes, so it still counts as one argument.
            if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
                return argument;
            // Backslashes just before a quote are doubled and the quote becomes \", so k=a"b
            // becomes k=a\"b and \" becomes \\\".
            string escaped = Regex.Replace(argument, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled so they do not escape the closing quote: k=my dir\
            // yields "k=my dir\\".
            escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");
            return "\"" + escaped + "\"";
        }
        
        /// <summary>
        /// Очищает папку, исключая некоторые файлы
        /// </summary>
        static bool ClearMainDirectory(string mainDirectory, List<string> exclude)
        {
            // Any exception aborts the pass and returns false, with earlier entries already
            // deleted; the caller's retry takes a fresh listing, so only what remains is tried
            // again.
            try
            {
                string[] mainDirObjects = Directory.GetFileSystemEntries(mainDirectory);
                foreach (string objName in mainDirObjects)
                {
                    string baseName = Path.GetFileName(objName);
                    if(baseName == "." || baseName == "..") continue;
                
                    // Exact, case-sensitive name match, checked at the top level only.
                    if (exclude.Contains(baseName))
                    {
                        continue;
                    }
                    
                    if(Directory.Exists(objName))
                    {
                        Directory.Delete(objName, true);
                    }else
                    {
                        File.Delete(objName);
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// Копирует рекурсивно директорию в другую директорию
        /// </summary>
        static void DirectoryRecursiveCopy(string sourceDirName, string destDirName)
        {
            // GetDirectories throws if the source is missing, before anything is created.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            DirectoryInfo[] dirs = dir.GetDirectories();

            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string targetPath = Path.Combine(destDirName, file.Name);

                // Files already present at the target are kept, not overwritten; after a clear
                // this only skips excluded names such as settings.yaml, or files left by a failed
                // clear.
                if (!File.Exists(targetPath))
                    file.CopyTo(targetPath, false);
            }

            foreach (DirectoryInfo subdir in dirs)
            {
                string targetPath = Path.Combine(destDirName, subdir.Name);
                // Recursion copies the tree depth-first; each level creates its destination folder
                // before copying into it.
                DirectoryRecursiveCopy(subdir.FullName, targetPath);
            }
        }
    }
}

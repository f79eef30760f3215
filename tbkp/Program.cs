/*
 * Command-line client for a deduplicating backup server. It takes the endpoint and access key from
 * TBKP_ENDPOINT and TBKP_ACCESS_KEY, or else from a saved login JSON file. It then splits the
 * arguments into a verb, flags and positional arguments, and runs the verb. The backup, restore,
 * list, login and logout verbs go through BraleRia.DedupClient, with LocalFileSystem giving access
 * to local files, while mount and unmount start external programs. The login verb writes the file
 * that later runs read, and logout deletes it.
 */
using Newtonsoft.Json;
using System.Diagnostics;
using System.Net;
using Seltezo.VirtualFilesystem;
using Seltezo.VirtualFilesystem.Filesystems;
using Seltezo.VirtualFilesystem.Wrappers;

internal class Program
{
    static async Task Main(string[] args)
    {
        // This is a list rather than a dictionary, so a flag may repeat, as backupex needs for
        // several volumes.
        List<KeyValuePair<string, string>> flags = new();

        string verb = "";
        var positionalArguments = new List<string>();

        // Combine with file
        var endpoint = Environment.GetEnvironmentVariable("TBKP_ENDPOINT") ?? "";
        var accessKey = Environment.GetEnvironmentVariable("TBKP_ACCESS_KEY") ?? "";
        // Both variables must be non-blank to count. Otherwise a readable login file replaces both
        // values, so a single variable set on its own is ignored whenever the file exists.
        var env_set = !string.IsNullOrWhiteSpace(endpoint) && !string.IsNullOrWhiteSpace(accessKey);
        if (!env_set)
        {
            var confPath = GetLoginJsonPath();
            if (File.Exists(confPath))
            {
                var conf = JsonConvert.DeserializeObject<LoginConf>(File.ReadAllText(confPath));
                if (conf != null)
                {
                    endpoint = conf.Endpoint;
                    accessKey = conf.AccessKey;
                }
            }
        }

        if (args.Length > 0)
        {
            // --help is recognised here only as the first argument; after a verb it is read as a
            // flag and shows that verb's help page.
            if (args[0] == "--help")
            {
                Help();
                return;
            }

            verb = args[0];
            bool stop = false;
            // After --, every argument is positional. Before it, an argument starting with a dash
            // is a flag that takes the next argument as its value, and anything else is
            // positional. For "backup -t nightly /home/me" the flags are [(t, nightly)] and the
            // positional list is [/home/me].
            for (int i = 1; i < args.Length; i++)
            {
                if (!stop && args[i] == "--")
                {
                    stop = true;
                }
                else if (!stop && args[i].StartsWith('-'))
                {
                    // All leading dashes are removed, so -u and --u are the same key. Short and
                    // long names stay separate keys, and the verbs look them up one after the
                    // other.
                    string arg = args[i].TrimStart('-');
                    if (arg == "help")
                    {
                        Help(verb);
                        return;
                    }

                    // A flag with no argument after it is dropped. The next argument is taken as
                    // the value even if it starts with a dash.
                    if (i + 1 < args.Length)
                    {
                        string val = args[++i];
                        flags.Add(new KeyValuePair<string, string>(arg, val));
                    }
                }
                else
                {
                    positionalArguments.Add(args[i]);
                }
            }
        }
        else
        {
            Help();
            return;
        }

        // Gives the first value given for the key, so a repeated flag yields its earliest
        // occurrence; on a miss val is the empty string.
        bool tryGetVal(string key, out string val)
        {
            foreach (var v in GetValues(key))
            {
                val = v;
                return true;
            }
            val = "";
            return false;
        }

        // Lazily yields every value given for the key, in command-line order.
        IEnumerable<string> GetValues(string key)
        {
            foreach (var a in flags)
            {
                if (a.Key == key)
                {
                    yield return a.Value;
                }
            }
        }

        // Returns the value of the first of keys that was given as a flag, whatever that value is.
        // Only if none was given does it prompt, repeating until the answer is not blank. When
        // password is true it prompts through ReadLine.ReadPassword instead of ReadLine.Read.
        string requireValue(string prompt, bool password, params string[] keys)
        {
            foreach (var key in keys)
            {
                if (tryGetVal(key, out string v))
                {
                    return v;
                }
            }

            while (true)
            {
                if (password)
                {
                    var p = ReadLine.ReadPassword(prompt + ": ");
                    if (string.IsNullOrWhiteSpace(p))
                    {
                        continue;
                    }

                    return p;
                }
                else
                {
                    var p = ReadLine.Read(prompt + ": ");
                    if (string.IsNullOrWhiteSpace(p))
                    {
                        continue;
                    }

                    return p;
                }
            }
        }

        // readline with default value in history
        string requireValueDefaultValue(string prompt, string defaultValue, params string[] keys)
        {
            foreach (var key in keys)
            {
                if (tryGetVal(key, out string v))
                {
                    return v;
                }
            }

            string v1;
            do
            {
                // The default goes into history before every prompt, so pressing up recalls it
                // even after a blank answer. A blank answer is never accepted, so the default is
                // used only if it is recalled.
                ReadLine.AddHistory(defaultValue);
                v1 = ReadLine.Read(prompt + ": ");
            }
            while (string.IsNullOrWhiteSpace(v1));
            return v1;
        }

        // Starts httpdirfs to mount the server's data listing at path. It logs in with the fixed
        // user name $access_key and uses the access key as the password. Trailing slashes are
        // trimmed from the endpoint before /data/ is appended, so exactly one slash comes before
        // data.
        void PerformBackgroundMount(string path)
        {
            using (var proc = new Process())
            {
                // If httpdirfs is not found on PATH the bare name is used, and Process.Start
                // throws when the program cannot be started.
                proc.StartInfo.FileName = FindExecutableInPath("httpdirfs");
                proc.StartInfo.ArgumentList.Add("-o");
                proc.StartInfo.ArgumentList.Add("nonempty");
                proc.StartInfo.ArgumentList.Add("-u");
                // $access_key is passed literally, because with UseShellExecute false the
                // ArgumentList entries reach the process without any shell expansion.
                proc.StartInfo.ArgumentList.Add("$access_key");
                proc.StartInfo.ArgumentList.Add("-p");
                proc.StartInfo.ArgumentList.Add(accessKey);
                proc.StartInfo.ArgumentList.Add(endpoint.TrimEnd('/') + "/data/");
                proc.StartInfo.ArgumentList.Add(path);
                proc.StartInfo.UseShellExecute = false;
                // httpdirfs writes to tbkp's own output: a pipe that nobody reads could block it,
                // or end it once closed.
                proc.StartInfo.RedirectStandardOutput = false;
                proc.StartInfo.RedirectStandardError = false;
                // Main does not wait for the mount. Disposing the Process object at the end of the
                // using block releases the handle while the mount program keeps running.
                proc.Start();
            }
        }

        switch (verb)
        {
            case "login":
                {
                    // Both environment variables are set and take precedence over any saved file,
                    // so login refuses instead of writing one.
                    if (env_set)
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine("ERROR: TBKP_ENDPOINT and TBKP_ACCESS_KEY are set");
                        Console.ResetColor();
                        return;
                    }

                    // Each prompt is skipped when its flag is given, for example -e or --url for
                    // the endpoint.
                    var url = requireValue("Endpoint (Server Url)", false, "url", "e");
                    var username = requireValue("Username", false, "user", "u");
                    var password = requireValue("Password", true, "pass", "p");
                    // The hostname is only offered through the prompt's history; it is never taken
                    // without the user's answer.
                    var deviceName = requireValueDefaultValue("Device Name (press up for hostname)", Dns.GetHostName(), "deviceName", "d");
                    using (var theClient = new BraleRia.DedupClient(url))
                    {
                        var result = await theClient.LoginAsync(username, password, deviceName);

                        if (result.Success)
                        {
                            // Either flag name works. Only the value true prints the key and skips
                            // saving, and break leaves the switch with the client disposed.
                            if (tryGetVal("justAccessKey", out string justKey) || tryGetVal("a", out justKey))
                            {
                                if (justKey == "true")
                                {
                                    Console.WriteLine("Your access key is: " + result.Key);
                                    break;
                                }
                            }

                            LoginConf conf = new LoginConf();
                            conf.AccessKey = result.Key;
                            conf.Endpoint = url;

                            // The file holds only the endpoint and the key, never the username or
                            // password, under the JSON names set on LoginConf.
                            File.WriteAllText(GetLoginJsonPath(), JsonConvert.SerializeObject(conf));
                            Console.WriteLine("Logged in successfully");
                        }
                        else
                        {
                            Console.WriteLine("Can't login, invalid password or something like that");
                        }
                    }
                }
                break;
            case "logout":
                {
                    using (var theClient = new BraleRia.DedupClient(endpoint))
                    {
                        // The key is ended on the server first. The local file is removed only
                        // when the values came from it, not when they came from the environment.
                        await theClient.LogoutAsync(accessKey);
                        if (!env_set)
                        {
                            File.Delete(GetLoginJsonPath());
                        }
                    }
                }
                break;
            case "mount":
                {
                    // An explicit path is created if needed and mounted without any check for an
                    // existing mount.
                    if (positionalArguments.Count > 0)
                    {
                        var path = positionalArguments[0];
                        Directory.CreateDirectory(path);
                        PerformBackgroundMount(path);
                    }
                    else
                    {
                        // The default folder doubles as a mount marker. GetDefaultMount puts
                        // readme.txt in it when it creates the folder, and a mount over the folder
                        // hides that file, so a visible readme means nothing is mounted there yet.
                        var path = GetDefaultMount();
                        var info = Path.Combine(path, "readme.txt");
                        if (File.Exists(info))
                        {
                            PerformBackgroundMount(path);
                        }
                        else
                        {
                            Console.WriteLine("Already mounted");
                        }
                    }
                }
                break;
            case "unmount":
                {
                    if (positionalArguments.Count > 0)
                    {
                        PerformBackgroundUnmount(positionalArguments[0]);
                    }
                    else
                    {
                        // This is the reverse of the mount test: a visible readme.txt means the
                        // folder is not mounted, so there is nothing to unmount.
                        var path = GetDefaultMount();
                        if (File.Exists(Path.Combine(path, "readme.txt")))
                        {
                            Console.WriteLine("Filesystem not mounted");
                            return;
                        }

                        PerformBackgroundUnmount(path);
                    }
                }
                break;
            case "restore":
                // The silent variable is declared here and reused by the backup cases, because all
                // switch sections share one scope.
                var silent = false;
                if (tryGetVal("s", out string s1) || tryGetVal("silent", out s1))
                {
                    // Only the value true turns progress off; any other value keeps it on.
                    silent = s1 == "true";
                }

                // Restore needs the output path and a numeric backup id; if either is missing the
                // verb prints nothing and does nothing.
                if (positionalArguments.Count > 0)
                {
                    if ((tryGetVal("backupId", out string val1) || tryGetVal("b", out val1)) && long.TryParse(val1, out var backupId))
                    {
                        // The path inside the backup defaults to the root, /.
                        var path = "/";
                        if (tryGetVal("p", out string val0) || tryGetVal("path", out val0))
                        {
                            path = val0;
                        }

                        using (var client = new BraleRia.DedupClient(endpoint, !silent))
                        {
                            var fs = new LocalFileSystem();
                            // The output path is made absolute against the current directory
                            // before it is converted to a virtual path.
                            await client.RestoreAsync(accessKey, backupId, new UnixPath(path), fs, UnixPath.FromLocal(Path.GetFullPath(positionalArguments[0])));
                        }
                    }
                }
                break;

            case "list":
                // There are four cases. With a directory and an id, it lists that directory's
                // entries; with an id alone, it lists the backup's root. Without an id it lists
                // the backups, adding a hint line first when a directory was given.
                if (positionalArguments.Count > 0)
                {
                    if ((tryGetVal("backupId", out string val1) || tryGetVal("b", out val1)) && long.TryParse(val1, out var backupId))
                    {
                        using (var client = new BraleRia.DedupClient(endpoint))
                        {
                            var backup = await client.GetBackup(accessKey, backupId);

                            // If GetBackup or GetEntryFromPath returns null, the member access
                            // that follows throws NullReferenceException; the ! operators only
                            // silence the compiler's nullable warnings.
                            var parent = backup!.GetEntryFromPath(new UnixPath(positionalArguments[0]));
                            foreach (var item in parent!.Entries)
                            {
                                // Each entry prints as its type name in capitals inside square
                                // brackets, followed by its name.
                                Console.WriteLine("[" + item.Type.ToString().ToUpper() + "] " + item.Name);
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine("Use \"--backupId n\" from this list in the square brackets");
                        using (var client = new BraleRia.DedupClient(endpoint))
                        {
                            await foreach (var backup in client.ListBackupsAsync(accessKey))
                            {
                                // Each backup prints as [id] device - tag (date), and the
                                // bracketed id is what --backupId takes. The G format is the
                                // current culture's short date with long time.
                                Console.WriteLine($"[{backup.Id}] {backup.DeviceName} - {backup.Tag} ({backup.CreationDate.ToString("G")})");
                            }
                        }
                    }
                }
                else
                {
                    if ((tryGetVal("backupId", out string val1) || tryGetVal("b", out val1)) && long.TryParse(val1, out var backupId))
                    {
                        using (var client = new BraleRia.DedupClient(endpoint))
                        {
                            var backup = await client.GetBackup(accessKey, backupId);

                            var parent = backup!.Root;
                            foreach (var item in parent!.Entries)
                            {
                                Console.WriteLine("[" + item.Type.ToString().ToUpper() + "] " + item.Name);
                            }
                        }
                    }
                    else
                    {
                        using (var client = new BraleRia.DedupClient(endpoint))
                        {
                            await foreach (var backup in client.ListBackupsAsync(accessKey))
                            {
                                Console.WriteLine($"[{backup.Id}] {backup.DeviceName} - {backup.Tag} ({backup.CreationDate.ToString("G")})");
                            }
                        }
                    }
                }

                break;
            case "backup":
                // Reassigns the silent variable declared in the restore case.
                silent = false;
                if (tryGetVal("s", out string s) || tryGetVal("silent", out s))
                {
                    silent = s == "true";
                }

                var tag = "default";
                if (tryGetVal("t", out string t) || tryGetVal("tag", out t))
                {
                    tag = t;
                }

                // Without a positional argument the backup starts from Special.CurDir; with one,
                // the argument is first made absolute.
                UnixPath pathToBackup = Special.CurDir;
                if (positionalArguments.Count > 0)
                {
                    pathToBackup = new UnixPath(Path.GetFullPath(positionalArguments[0]));
                }

                var fileSystem = new LocalFileSystem();
                using (var backupClient = new BraleRia.DedupClient(endpoint, !silent))
                {
                    await backupClient.BackupAsync(accessKey, fileSystem.GetSubdirFilesystem(pathToBackup), tag);
                }

                break;
            case "backupex":
                silent = false;
                if (tryGetVal("s", out string s2) || tryGetVal("silent", out s2))
                {
                    silent = s2 == "true";
                }

                tag = "default";
                if (tryGetVal("t", out string t2) || tryGetVal("tag", out t2))
                {
                    tag = t2;
                }

                var localFileSystem = new LocalFileSystem();
                ZioMountableWrapper mountedFileSystem;
                // The optional root argument becomes the wrapper's base filesystem; without it,
                // ZioMountableWrapper.Create(true) is called with no filesystem passed.
                if (positionalArguments.Count > 0)
                {
                    var rootPath = new UnixPath(Path.GetFullPath(positionalArguments[0]));
                    mountedFileSystem = ZioMountableWrapper.Create(localFileSystem.GetSubdirFilesystem(rootPath), true);
                }
                else
                {
                    mountedFileSystem = ZioMountableWrapper.Create(true);
                }


                // Each -v value has the form host:backup. Splitting on every colon turns a Windows
                // drive path into three parts, which are skipped, so such paths are written as
                // \con\C\... and rebuilt here. For \con\C\Data:/data the parts are \con\C\Data and
                // /data. Removing \con\ leaves C\Data, which splits into C and Data and becomes
                // C:\Data, mounted at /data in the backup.
                foreach (var v in GetValues("v"))
                {
                    var hostAndBackupPath = v.Split(':');
                    // A value without exactly one colon is ignored without any message.
                    if (hostAndBackupPath.Length == 2)
                    {
                        if (hostAndBackupPath[0].StartsWith("\\con\\"))
                        {
                            var driveAndPath = hostAndBackupPath[0].Replace("\\con\\", "").Split(new char[] { '\\' }, 2, StringSplitOptions.RemoveEmptyEntries);
                            hostAndBackupPath[0] = driveAndPath[0] + ":\\";
                            if (driveAndPath.Length > 1)
                                hostAndBackupPath[0] += driveAndPath[1];
                        }
                        mountedFileSystem.Mount(UnixPath.FromLocal(hostAndBackupPath[1]), localFileSystem.GetSubdirFilesystem(UnixPath.FromLocal(hostAndBackupPath[0])));
                    }
                }
                // The long name is handled the same way. Values for -v and --volume are gathered
                // separately, and the short ones are mounted first.
                foreach (var v in GetValues("volume"))
                {
                    var hostAndBackupPath = v.Split(':');
                    if (hostAndBackupPath.Length == 2)
                    {
                        if (hostAndBackupPath[0].StartsWith("\\con\\"))
                        {
                            var driveAndPath = hostAndBackupPath[0].Replace("\\con\\", "").Split(new char[] { '\\' }, 2, StringSplitOptions.RemoveEmptyEntries);
                            hostAndBackupPath[0] = driveAndPath[0] + ":\\";
                            if (driveAndPath.Length > 1)
                                hostAndBackupPath[0] += driveAndPath[1];
                        }
                        mountedFileSystem.Mount(UnixPath.FromLocal(hostAndBackupPath[1]), localFileSystem.GetSubdirFilesystem(UnixPath.FromLocal(hostAndBackupPath[0])));
                    }
                }

                using (var theClient = new BraleRia.DedupClient(endpoint, !silent))
                {
                    // The whole mounted tree, root and volumes together, is backed up under one
                    // tag.
                    await theClient.BackupAsync(accessKey, mountedFileSystem, tag);
                }

                break;
        }
    }

    /// <summary>
    /// Creates the default mount folder and its readme.txt marker only when the folder is missing;
    /// an existing folder without the marker is left as it is. Help calls this too, so showing the
    /// mount or unmount page can create the folder.
    /// </summary>
    internal static string GetDefaultMount()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create), "Contoso Backups");
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
            File.WriteAllText(Path.Combine(path, "readme.txt"), "Don't Delete this file, unless you delete the folder it is in.\nAlso don't put any files in this directory as the tool mounts here\n");
        }

        return path;
    }

    /// <summary>
    /// Unlike mounting, this waits for the unmount program to finish. On Windows it runs mountvol
    /// with the path and /d, and elsewhere umount with the path.
    /// </summary>
    internal static void PerformBackgroundUnmount(string path)
    {
        using (var proc = new Process())
        {
            proc.StartInfo.FileName = FindExecutableInPath(Environment.OSVersion.Platform == PlatformID.Win32NT ? "mountvol" : "umount");
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                proc.StartInfo.ArgumentList.Add(path);
                proc.StartInfo.ArgumentList.Add("/d");
            }
            else
            {
                proc.StartInfo.ArgumentList.Add(path);
            }

            if (proc.Start())
            {
                proc.WaitForExit();
            }
        }
    }

    internal static string FindExecutableInPath(string executable)
    {
        // Each PATH folder is tried in order, first with the bare name and then with each PATHEXT
        // suffix: for a PATHEXT of .COM;.EXE it tries mountvol, mountvol.COM, then mountvol.EXE.
        // When PATHEXT is unset the split gives one empty suffix, so the bare name is tried twice.
        // If nothing exists, the bare name is returned for Process to resolve.
        var paths = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator);
        var extensions = (Environment.GetEnvironmentVariable("PATHEXT") ?? "").Split(Path.PathSeparator);
        foreach (var p in paths)
        {
            var execPath = Path.Combine(p, executable);
            if (File.Exists(execPath))
            {
                return execPath;
            }

            foreach (var extension in extensions)
            {
                var execWithExtPath = execPath + extension;
                if (File.Exists(execWithExtPath))
                {
                    return execWithExtPath;
                }
            }
        }

        return executable;
    }

    internal static string GetLoginJsonPath()
    {
        // The Create option makes the ApplicationData folder if it is missing, so writing the file
        // at login does not fail on a missing folder.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "tbkp_login.json");
    }

    /// <summary>
    /// With no page this prints the verb list; a page name that matches no case prints nothing.
    /// </summary>
    internal static void Help(string? page = null)
    {
        if (string.IsNullOrWhiteSpace(page))
        {
            Console.WriteLine("tbkp");
            Console.WriteLine("VERBS:");
            Console.WriteLine("\tlogin\tLogin to backup server");
            Console.WriteLine("\tlogout\tLogout from backup server");
            Console.WriteLine("\tmount\tMount backups to filesystem");
            Console.WriteLine("\tunmount\tUnmount backups to filesystem");
            Console.WriteLine("\tbackup\tCreate backup");
            Console.WriteLine("\tbackupex\tCreate backup with multiple mounts uses Zio C# Library: https://github.com/xoofx/zio");
            Console.WriteLine("\trestore\tRestore backup with optional subentry");
            Console.WriteLine("\tlist\tList backups");
            Console.WriteLine("TIPS:");
            Console.WriteLine("\tFlags always require a value (except for --help) so if you want to set a boolean to true type --flagName true or --flagName false for false");
            Console.WriteLine("\tSet environment variables TBKP_ENDPOINT and TBKP_ACCESS_KEY whereever configuration is unavailable");
            return;
        }

        switch (page)
        {
            case "login":
                Console.WriteLine("tbkp login [options]");
                Console.WriteLine("FLAGS:");
                Console.WriteLine("-u,--user\tUsername");
                Console.WriteLine("-p,--pass\tPassword");
                Console.WriteLine("-e,--url\tThe Url to the server");
                Console.WriteLine("-d,--deviceName\tThe Device Name");
                Console.WriteLine("-a,--justAccessKey true\tusing --justAccessKey true will print created access key to console and wont save to file");
                Console.WriteLine();
                Console.WriteLine("NOTE: If the flags are not set (other than --justAccessKey true), we will ask for credentials");
                return;
            case "logout":
                Console.WriteLine("tbkp logout");
                Console.WriteLine("This is a verb without flags or arguments");
                return;
            case "mount":
                Console.WriteLine("tbkp mount [path]");
                Console.WriteLine("ARGS:");
                Console.WriteLine("path (optional):\tMount to this path on your computer");
                Console.WriteLine();
                Console.WriteLine("NOTE: If path is not specified, \"" + GetDefaultMount() + "\" will be assumed");
                Console.WriteLine("NOTE: httpdirfs is required, debian: sudo apt install httpdirfs, others: https://github.com/fangfufu/httpdirfs");
                return;
            case "unmount":
                Console.WriteLine("tbkp unmount [path]");
                Console.WriteLine("ARGS:");
                Console.WriteLine("path (optional):\tunmount from this path on your computer");
                Console.WriteLine();
                Console.WriteLine("NOTE: If path is not specified, \"" + GetDefaultMount() + "\" will be assumed");
                return;
            case "backup":
                Console.WriteLine("tbkp backup [options] path");
                Console.WriteLine("ARGS:");
                Console.WriteLine("path (optional):\tfolder to backup (defaults to current directory)");
                Console.WriteLine();
                Console.WriteLine("FLAGS:");
                Console.WriteLine("-t, --tag:\tTag of backup (defaults to \"default\")");
                Console.WriteLine("-s,--silent true\tusing --silent true will disable progress");
                return;
            case "backupex":
                Console.WriteLine("tbkp backupex [options] root");
                Console.WriteLine("ARGS:");
                Console.WriteLine("root (optional):\troot folder to backup");
                Console.WriteLine();
                Console.WriteLine("FLAGS:");
                Console.WriteLine("-t, --tag:\tTag of backup (defaults to \"default\")");
                Console.WriteLine("-v, --volume:\tMount folders in backup like bind mounts in docker, -v /Path/On/Host:/Path/In/Backup");
                Console.WriteLine("-s,--silent true\tusing --silent true will disable progress");
                Console.WriteLine();
                Console.WriteLine("NOTE: On windows using -v command you must replace C:\\YourPath\\ with \\con\\C\\YourPath\\ due to the colon");
                Console.WriteLine("NOTE: On windows using -v command you can use / rather than \\ except for the \\con\\ part");
                return;
            case "list":
                Console.WriteLine("tbkp list [options] /path/to/dir");
                Console.WriteLine("ARGS:");
                Console.WriteLine("/path/to/dir (optional):\tfolder to enumerate in backup");
                Console.WriteLine();
                Console.WriteLine("FLAGS:");
                Console.WriteLine("-b, --backupId\t: The backup number (without this, it lists the backups)");
                return;
            case "restore":
                Console.WriteLine("tbkp restore [options] /path/to/output");
                Console.WriteLine("ARGS:");
                Console.WriteLine("/path/to/output:\tthe path to restore to, for files this will be the filename, for directory this will be the folder that contains the folder in backup's files");
                Console.WriteLine();
                Console.WriteLine("FLAGS:");
                Console.WriteLine("-b, --backupId\t: The backup number");
                Console.WriteLine("-p, --path\t: The path inside backup (defaults to / and can be file, but if file the /path/to/output must not be a directory)");
                Console.WriteLine("-s,--silent true\tusing --silent true will disable progress");
                break;
        }
    }
}

/// <summary>
/// This is the shape of the saved login file. The JSON names endpoint and access_key differ from
/// the property names, and both properties default to empty strings when a field is absent.
/// </summary>
internal class LoginConf
{
    [JsonProperty("endpoint")]
    public string Endpoint { get; set; } = "";
    [JsonProperty("access_key")]
    public string AccessKey { get; set; } = "";
}

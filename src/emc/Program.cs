/*
 * Runs the Erlang compiler, erlc, over single files or whole directory trees, driven by
 * command-line tokens or by a script of one command per line read from standard input or from a
 * .emc file. Every command word is looked up in the Funcs table and dispatched to a proc_ handler
 * that either edits the shared Config_Info or starts compiling. Each handler that changes a
 * compiler option calls Config_Info.Flush so that the cached run_args string matches the new
 * settings before erlc is next started. Directory builds start one thread per stale .erl file,
 * throttled by processor load, and each thread runs erlc and rewrites its message paths. The
 * static count of running compilations is what Main polls before it exits.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;
using System.Diagnostics;

namespace ErlangMutiComplie
{
    class Program
    {
        const string erlc_help = @"
Usage:  erlc [options] file.ext ...
Options:
    -b type       type of output file (e.g. jam or beam)
    -d            turn on debugging of erlc itself
    -Dname        define name
    -Dname=value  define name to have value
    -help         shows this help text
    -I path       where to search for include files
    -M            generate a rule for make(1) describing the dependencies
    -MF file      write the dependencies to 'file'
    -MT target    change the target of the rule emitted by dependency generation
    -MQ target    same as -MT but quote characters special to make(1)
    -MG           consider missing headers as generated files and add them to the dependencies
    -MP           add a phony target for each dependency
    -MD           same as -M -MT file (with default 'file')
    -o name       name output directory or file
    -pa path      add path to the front of Erlang's code path
    -pz path      add path to the end of Erlang's code path
    -smp          compile using SMP emulator
    -v            verbose compiler output
    -Werror       make all warnings into errors
    -W0           disable warnings
    -Wnumber      setwarning level to number
    -Wall         enable all warnings
    -W            enable warnings (default; same as -W1)
    -E            generate listing of expanded code (Erlang compiler)
    -S            generate assembly listing (Erlang compiler)
    -P            generate listing of preprocessed code (Erlang compiler)
    +term         pass the Erlang term unchanged to the compiler
";

        const string usage = @"
Usage: emc [/?] < FilePath
    FilePath 编译配置文件
        扩展名: *.emc
        内容: 每行一个编译指令
            arg erlc_args           设定erlc命令编译参数
            utf8 [in|out|all|off]   设定编码(utf-8)[in:输入编码, out:输出编码, all:输入输出编码, off:使用默认编码]
            clear [on|off]          是否清除原编译文件信息
            debug [on|off]          设定开启调试开关(默认:关闭)
            error [on|off]          设定是否查看编译错误信息
            i path                  设定include文件路径(可省略, 
                                        默认:include, 将会覆盖列表中所有地址, 为与上一版本兼容);
            i+ path                 添加一个include文件路径
            i- path                 移除一个include文件路径
            o path                  设定输出文件路径(可省略, 默认:ebin)
            dir path                编译一个目录(不递归查找所有子目录)
            root path               编译一个目录(递归查找所有子目录)
            file filename           编译一个文件(*.erl)
            help                    显示帮助信息
            stat                    显示配置参数
            wkdir                   显示工作路径
            exit                    退出指令台(结束emc脚本)
            %content                注释
    /? 等同于help参数
";

        /// <summary>
        /// Used as the worker-thread cap passed to ThreadPool.SetMaxThreads in Main.
        /// </summary>
        const int WORK_MAX_THREADS = 5;
        /// <summary>
        /// Serves both as the completion-port cap in Main and, in must_wait, as the most
        /// compilations allowed to run at once.
        /// </summary>
        const int MAX_THREADS = 10000;
        /// <summary>
        /// Samples total processor time; must_wait reads it before each directory compile starts.
        /// </summary>
        static PerformanceCounter pcCpuLoad;
        static Config_Info config;
        static string filepath;
        /// <summary>
        /// Table entry for one command: the handler, and in ArgsCount the number of tokens it
        /// consumes including the command word itself, which only ParamProc uses to slice its token
        /// list.
        /// </summary>
        private class CommandItem
        {
            private Action<string[]> _Func;
            private int _ArgsCount;
            public Action<string[]> Func
            {
                get
                {
                    return _Func; 
                }
                set 
                {
                    _Func = value; 
                }
            }
            public int ArgsCount
            {
                get 
                { 
                    return _ArgsCount;
                }
                set 
                {
                    _ArgsCount = value; 
                }
            }
        }
        /// <summary>
        /// Maps each command word to its handler; filled in the static constructor and shared by
        /// ParamProc and doMain.
        /// </summary>
        static Dictionary<string, CommandItem> Funcs;
        /// <summary>
        /// Running directory-compile threads keyed by their sequence id; locked on every add and
        /// remove because RunErlc removes its own entry from its worker thread.
        /// </summary>
        static Dictionary<int, Thread> threadpool;
        /// <summary>
        /// Number of RunErlc calls in flight, changed only through Interlocked so that parallel
        /// compile threads do not lose updates.
        /// </summary>
        static int count = 0;
        /// <summary>
        /// Turns command-line arguments into commands. Each argument is split again on spaces and
        /// empty pieces are dropped, so a single quoted argument can carry several commands. Tokens
        /// that match nothing are skipped silently.
        /// </summary>
        static bool ParamProc(string[] args)
        {
            List<string> _args = new List<string>();
            foreach (var arg in args)
            {
                var s = arg.Split(' ');
                foreach (var _arg in s)
                {
                    if (_arg.Trim().Length > 0)
                    {
                        _args.Add(_arg);
                    }
                }
            }
            Console.WriteLine("[" + string.Join(",", _args) + "]");
            for (int i = 0; i < _args.Count; i ++)
            {
                string arg = _args[i];
                // A Sublime project name maps to the .emc script of the same name under the
                // working path, e.g. "App.sublime-project" becomes rootpath + "app.emc"; the name
                // is lowercased as a whole.
                if (arg.EndsWith(".sublime-project", StringComparison.InvariantCultureIgnoreCase))
                {
                    var f = arg.ToLower().Replace(".sublime-project", ".emc");
                    arg = config.rootpath + f;
                }
                if (arg.EndsWith(".emc", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Redirects standard input to the script file and runs the interactive loop
                    // over it, so a script uses exactly the same syntax as typed commands.
                    var stream = new StreamReader(arg);
                    Console.SetIn(stream);
                    doMain();
                }
                else if (arg.EndsWith(".erl", StringComparison.InvariantCultureIgnoreCase))
                {
                    var cmd = Funcs["file"];
                    cmd.Func(new string[] { "file", arg });
                }
                else if (Funcs.ContainsKey(arg))
                {
                    var cmd = Funcs[arg];
                    // Hands the command its own slice of tokens, e.g. [o, ebin, file, a.erl] gives
                    // "o" the slice [o, ebin] and then skips to "file". Too few tokens left makes
                    // GetRange throw, which ends processing through the catch in Main. "arg" takes
                    // just one word here, unlike in a script.
                    cmd.Func(_args.GetRange(i, cmd.ArgsCount).ToArray());
                    i += cmd.ArgsCount - 1;
                }
            }
            return true;
        }

        /// <summary>
        /// Prints the version, processes arguments or reads commands from standard input, then
        /// polls every 500 ms until count drops to zero so that no erlc run is cut short by the
        /// process exiting.
        /// </summary>
        static void Main(string[] args)
        {
            ThreadPool.SetMaxThreads(WORK_MAX_THREADS, MAX_THREADS);
            proc_ver();
            try
            {
                if (args.Length > 0)
                {
                    ParamProc(args);
                }
                else
                {
                    doMain();
                }
                while (count > 0)
                {
                    Thread.Sleep(500);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Command loop that reads one line at a time until end of input or a line that is exactly
        /// "exit". Lines starting with % and blank lines are ignored. A failing command prints its
        /// message and the line, and the loop carries on with the next line.
        /// </summary>
        static void doMain()
        {
            Console.Write(">> ");
            string str = Console.ReadLine();
            while (str != null && "exit" != str)
            {
                if (!str.StartsWith("%") && str.Trim().Length > 0)
                {
                    try
                    {
                        // Splits on single spaces only, so two spaces in a row produce an empty
                        // argument in the array passed to the handler.
                        var strs = str.Split(' ');
                        if (!Funcs.ContainsKey(strs[0]))
                            throw new Exception("无效的指令");
                        var item = Funcs[strs[0]];
                        item.Func(strs);
                        if (config.error) Console.WriteLine("{0} 执行完成.", str);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message + " " + str);
                    }
                    // The prompt is repeated only when error output is on, although the first
                    // prompt is always printed.
                    if (config.error) Console.Write(">> ");
                }
                str = Console.ReadLine();
            }
        }

        static void proc_ver(params string[] args)
        {
            Console.WriteLine("{0} {1}"
                , System.Windows.Forms.Application.ProductName
                , System.Windows.Forms.Application.ProductVersion);
        }

        static void proc_error(params string[] args)
        {
            config.error = args[1] == "on";
        }

        /// <summary>
        /// Sets console encodings to UTF-8 for input, output or both, or restores the system
        /// defaults with "off". Any other word leaves the encodings unchanged.
        /// </summary>
        static void proc_utf8(params string[] args)
        {
            switch (args[1])
            {
                case "in":
                    Console.InputEncoding = Encoding.UTF8;
                    break;
                case "out":
                    // Keeps the current input reader, which may be a script file installed by
                    // ParamProc, and reinstates it after the output encoding is changed.
                    var _in = Console.In;
                    Console.OutputEncoding = Encoding.UTF8;
                    Console.SetIn(_in);
                    break;
                case "all":
                    Console.InputEncoding = Encoding.UTF8;
                    Console.OutputEncoding = Encoding.UTF8;
                    break;
                case "off":
                    Console.InputEncoding = Encoding.Default;
                    Console.OutputEncoding = Encoding.Default;
                    break;
            }
        }

        /// <summary>
        /// Sets the output directory, creates it under the working path if it is missing
        /// (converting '/' to the platform separator), and rebuilds run_args so that the next erlc
        /// run gets the new -o.
        /// </summary>
        static void proc_o(params string[] args)
        {
            config.outdir = args[1];
            var _t = Path.Combine(config.rootpath.Replace('/', Path.DirectorySeparatorChar), args[1].Replace('/', Path.DirectorySeparatorChar));
            if (!Directory.Exists(_t))
            {
                Directory.CreateDirectory(_t);
            }
            config.Flush();
        }

        /// <summary>
        /// Shows the working path, first replacing it when a path is given. The trailing separator
        /// matters because ParamProc appends file names straight onto rootpath, and RunErlc strips
        /// rootpath from compiled file paths.
        /// </summary>
        static void proc_wkdir(params string[] args)
        {
            if (args.Length > 1)
            {
                config.rootpath = args[1];
            }
            if (!config.rootpath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                config.rootpath += Path.DirectorySeparatorChar;
            }
            Console.WriteLine("工作路径:" + config.rootpath);
        }

        static void proc_help(params string[] args)
        {
            Console.Write(usage);
        }

        static void proc_stat(params string[] args)
        {
            Console.WriteLine(config.ToString());
        }

        static void proc_clear(params string[] args)
        {
            config.must_rebulid = args[1] == "on";
        }

        /// <summary>
        /// Edits the include list. "i" replaces the whole list with one path, "i+" adds a path only
        /// if it is absent, and "i-" removes it if present. run_args is then rebuilt with one -I
        /// per entry.
        /// </summary>
        static void proc_i(params string[] args)
        {
            switch (args[0])
            {
                case "i" :
                    config.include.Clear();
                    config.include.Add(args[1]);
                    break;
                case "i+" :
                    if (!config.include.Contains(args[1]))
                    {
                        config.include.Add(args[1]);
                    }
                    break;
                case "i-":
                    if (config.include.Contains(args[1]))
                    {
                        config.include.Remove(args[1]);
                    }
                    break;
            }
            config.Flush();
        }

        static void proc_debug(params string[] args)
        {
            config.Debug = args[1] == "on";
            config.Flush();
        }

        /// <summary>
        /// Keeps every word after "arg" as the extra erlc options, so "arg +warn_all -v" stores
        /// "+warn_all -v".
        /// </summary>
        static void proc_arg(params string[] args)
        {
            config.otherargs = string.Join(" ", args, 1, args.Length - 1).Trim();
            config.Flush();
        }

        /// <summary>
        /// Compiles every stale .erl file in a directory under the working path, recursing into
        /// subdirectories only for the "root" command. A missing directory is ignored. The method
        /// returns only after all of its compile threads have removed themselves, then prints the
        /// elapsed time as a TimeSpan.
        /// </summary>
        static void proc_dir(params string[] args)
        {
            if (filepath.Length > 0)
            {
                return;
            }
            config.Flush();
            var _t = Path.Combine(config.rootpath, args[1]);
            if (!Directory.Exists(_t))
            {
                return;
            }
            var option = args[0] == "root" ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            DateTime ts = DateTime.Now;
            
            int tCount = 0;
            foreach (var file in Directory.GetFiles(_t, "*.erl", option))
            {
                if (!checkrebulid(file))
                {
                    continue;
                }
                // Holds back each new compile while too many are running or processor load is
                // high.
                while (must_wait())
                {
                    Thread.SpinWait(100);
                }
                Thread t = new Thread(new ParameterizedThreadStart(RunErlc));
                tCount++;
                // The thread is registered before it starts, so its own Remove in RunErlc cannot
                // run before the Add.
                lock (threadpool)
                {
                    threadpool.Add(tCount, t);
                }
                t.Start(new object[] { tCount, file });
            }
            while (threadpool.Count > 0)
            {
                Thread.SpinWait(100);
            }
            var te = DateTime.Now;
            Console.WriteLine("执行时间:{0}秒.", te - ts);
        }
        /// <summary>
        /// Compiles one file named relative to the working path, synchronously on the calling
        /// thread. Files that are missing or already up to date are skipped. The relative name is
        /// passed on unchanged because erlc runs with the working path as its directory.
        /// </summary>
        static void proc_file(params string[] args)
        {
            config.Flush();
            var _t = Path.Combine(config.rootpath, args[1]);
            if (!File.Exists(_t))
            {
                return;
            }
            if (!checkrebulid(_t))
            {
                return;
            }
            RunErlc(new object[] { 1, args[1] });
        }

        /// <summary>
        /// True when compilation should be held back: count has reached MAX_THREADS, or total CPU
        /// is above 50 percent. The sample is also saved to config.cpu so that "stat" shows it. The
        /// first NextValue of a fresh counter reads 0, so the first check never throttles.
        /// </summary>
        static bool must_wait()
        {
            if (count >= MAX_THREADS)
            {
                return true;
            }
            else 
            {
                config.cpu = pcCpuLoad.NextValue();
                return config.cpu > 50.0f;
            }
        }

        /// <summary>
        /// Decides whether a source needs compiling. It always does when "clear on" is set.
        /// Otherwise it does when no .beam of the same base name exists in outdir, or when the
        /// source was written after the .beam. E.g. src/foo.erl is checked against ./ebin/foo.beam,
        /// a relative path that resolves against the process's current directory.
        /// </summary>
        static bool checkrebulid(string filename)
        {
            if (config.must_rebulid)
            {
                return true;
            } 
            else 
            {
                string _t = config.outdir.Replace('/', Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(filename) + ".beam";
                if (File.Exists(_t))
                {
                    return File.GetLastWriteTime(filename) > File.GetLastWriteTime(_t);
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Runs erlc on one file. The argument is an object array of the id and the file path. The
        /// finally block always unregisters the id and decrements count, even if erlc cannot be
        /// started, so the waits in proc_dir and Main still end.
        /// </summary>
        static void RunErlc(object arg)
        {
            int pid = 0;
            try
            {
                Interlocked.Increment(ref count);
                var p = arg as object[];
                pid = Convert.ToInt32(p[0]);
                string pa = p[1].ToString();
                // Makes the path relative to the working path with forward slashes, e.g. rootpath
                // C:\proj\ and C:\proj\src\a.erl give "src/a.erl".
                if (pa.StartsWith(config.rootpath, StringComparison.InvariantCultureIgnoreCase))
                {
                    pa = pa.Replace(config.rootpath, "");
                }
                pa = pa.Replace("\\", "/");
                if (pa.StartsWith("/"))
                {
                    pa = pa.Remove(0, 1);
                }

                string arg2 = config.run_args + " \"" + pa + "\"";
                Console.WriteLine("[{0}:{1}] 编译:{2}", pid, count, arg2);
                using (Process pt = new Process())
                {
                    pt.StartInfo.WorkingDirectory = config.rootpath;
                    pt.StartInfo.FileName = "erlc";
                    pt.StartInfo.CreateNoWindow = true;
                    pt.StartInfo.UseShellExecute = false;
                    pt.StartInfo.Arguments = arg2;
                    pt.StartInfo.RedirectStandardInput = true;
                    pt.StartInfo.RedirectStandardError = true;
                    pt.StartInfo.RedirectStandardOutput = true;
                    pt.Start();
                    // Handlers can be attached after Start because no output is read until
                    // BeginOutputReadLine and BeginErrorReadLine are called.
                    pt.OutputDataReceived += new DataReceivedEventHandler(pt_DataReceived);
                    pt.ErrorDataReceived += new DataReceivedEventHandler(pt_DataReceived);
                    pt.BeginOutputReadLine();
                    pt.BeginErrorReadLine();
                    pt.WaitForExit();
                    pt.Close();
                }
            }
            catch (Exception e)
            {
                Console.Write(e.Message);
            }
            finally
            {
                lock (threadpool)
                {
                    threadpool.Remove(pid);
                }
                Interlocked.Decrement(ref count);
            }
        }

        /// <summary>
        /// Rewrites the file location at the start of an erlc message line before printing it. E.g.
        /// "c:/p/a.erl:12: msg" is split into ["c", "/p/a.erl", "12", ""]. "c:/p/a.erl" is an
        /// existing file, so the colon is dropped and the path becomes "/c/p/a.erl". The line is
        /// then printed as "/c/p/a.erl:12: msg".
        /// </summary>
        static void pt_DataReceived(object sender, DataReceivedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data))
            {
                return;
            }
            var s = e.Data;
            var _s = s.Split(" ".ToCharArray(), 2);
            try
            {
                if (_s.Length > 0)
                {
                    var _sa = _s[0].Split(":".ToCharArray());
                    if (_sa.Length > 1)
                    {
                        // Only the first two colon-separated parts are taken as the path, which
                        // fits a drive-letter path. If the result is not an existing file, or
                        // building it throws, the line is printed unchanged.
                        var _sap = Path.GetFullPath((_sa[0] +":" + _sa[1]).Replace("/", "\\"));
                        if (File.Exists(_sap))
                        {
                            _sap = _sap.Replace(":", "");
                            var sap = _sap.Split("\\".ToCharArray());
                            _sa[1] = "/" + string.Join("/", sap);
                            _s[0] = string.Join(":", _sa, 1, _sa.Length - 1);
                            s = string.Join(" ", _s);
                        }
                    }
                }
            }
            catch
            {
            }
            Console.WriteLine(s);
        }

        /// <summary>
        /// Sets up the CPU counter, the default configuration and the command table. The "ver"
        /// entry is reachable from scripts and from the command line alike.
        /// </summary>
        static Program()
        {
            pcCpuLoad = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            config = new Config_Info();
            filepath = string.Empty;
            Funcs = new Dictionary<string, CommandItem>() { 
                {"utf8", new CommandItem(){Func = proc_utf8, ArgsCount = 2}},
                {"i", new CommandItem(){Func = proc_i, ArgsCount = 2}},
                {"i+", new CommandItem(){Func = proc_i, ArgsCount = 2}},
                {"i-", new CommandItem(){Func = proc_i, ArgsCount = 2}},
                {"o", new CommandItem(){Func = proc_o, ArgsCount = 2}},
                {"debug", new CommandItem(){Func = proc_debug, ArgsCount = 2}},
                {"error", new CommandItem(){Func = proc_error, ArgsCount = 2}},
                {"clear", new CommandItem(){Func = proc_clear, ArgsCount = 2}},
                {"arg", new CommandItem(){Func = proc_arg, ArgsCount = 2}},
                {"dir", new CommandItem(){Func = proc_dir, ArgsCount = 2}},
                {"root", new CommandItem(){Func = proc_dir, ArgsCount = 2}},
                {"file", new CommandItem(){Func = proc_file, ArgsCount = 2}},
                {"stat", new CommandItem(){Func = proc_stat, ArgsCount = 1}},
                {"help", new CommandItem(){Func = proc_help, ArgsCount = 1}},
                {"wkdir", new CommandItem(){Func = proc_wkdir, ArgsCount = 2}},
                {"/?", new CommandItem(){Func = proc_help, ArgsCount = 1}},
                {"ver", new CommandItem(){Func = proc_ver, ArgsCount = 1}},
            };
            threadpool = new Dictionary<int, Thread>();
        }
    }

    /// <summary>
    /// Holds the compiler settings and caches the erlc argument string built from them. Any change
    /// to Debug, include, outdir or otherargs must be followed by Flush, or erlc keeps getting the
    /// old options.
    /// </summary>
    class Config_Info
    {
        /// <summary>
        /// Starts from the process's current directory with a trailing separator and builds the
        /// initial run_args.
        /// </summary>
        public Config_Info()
        {
            rootpath = Directory.GetCurrentDirectory();
            if (!rootpath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                rootpath += Path.DirectorySeparatorChar;
            Flush();
        }
        private string _run_args;
        public string rootpath = string.Empty;
        public bool Debug = false;
        public List<string> include = new List<string>() { "./include" };
        public string outdir = "./ebin";
        public string otherargs = string.Empty;
        public bool must_rebulid = false;
        public float cpu = 0.0f;
        public bool error = false;
        public string run_args
        {
            get
            {
                return _run_args;
            }
            private set
            {
                _run_args = value;
            }
        }

        /// <summary>
        /// Rebuilds run_args from scratch. With the defaults it gives ` -I "./include" -o ./ebin`,
        /// and on adding "arg +warn_all" it gives ` -I "./include" -o ./ebin +warn_all`. Include
        /// paths are quoted but the output directory is not.
        /// </summary>
        public void Flush()
        {
            run_args = string.Empty;
            run_args += Debug ? " +debug_info" : "";
            if(include.Count > 0)
            {
                foreach(var _item in include)
                {
                    run_args += " -I \""+_item+"\"";
                }
            }
            run_args += outdir.Length > 0 ? " -o " + outdir : "";
            run_args += otherargs.Length > 0 ? " " + otherargs : "";
        }
        /// <summary>
        /// Gives the JSON-like dump of the settings that "stat" prints, with include paths unquoted
        /// and separated by line breaks.
        /// </summary>
        public override string ToString()
        {
            return @"{
    rootpath:""" + rootpath + @""", 
    debug:" + Debug.ToString() + @", 
    outdir:""" + outdir + @""", 
    otherargs:""" + otherargs + @""", 
    must_rebulid:" + must_rebulid + @", 
    error:" + error + @", 
    cpu:" + cpu + @", 
    include:[" + string.Join(",\r\n", include) + @"], 
}
";
        }
    }
}

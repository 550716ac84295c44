/*
 * Tests a command-line Erlang build tool end to end. Each test writes sources into a private temp
 * folder, feeds the tool arguments and piped prompt lines, then checks the captured stdout and the
 * .beam files that erlc leaves behind. Write lays out files, Emc runs one process and returns its
 * output, Compiled checks for results, and ErlangTree builds a small tree that several tests
 * share. xUnit creates a fresh instance per test, so each test gets its own folder, which Dispose
 * removes.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Emc.Tests;

// Each test starts the built emc.exe under mono in a temp folder of its own, as a user would,
// and reads what it prints and what the real erlc leaves in the output folder.
public class EmcTests : IDisposable
{
    /// <summary>
    /// Climbs five levels from the test binary's folder, so the tool must already be built as Debug
    /// for net48.
    /// </summary>
    static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "../../../../../src/emc/bin/Debug/net48/emc.exe"));
    readonly string dir = Directory.CreateTempSubdirectory("emc").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    void Write(string path, string text)
    {
        var full = Path.Combine(dir, path);
        // Creates parent folders first so nested paths such as src/sub/c.erl can be written.
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
    }

    string Emc(string args, string input = "", string? path = null)
    {
        var info = new ProcessStartInfo("mono", $"\"{Exe}\" {args}")
        {
            WorkingDirectory = dir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        // Forces a UTF-8 locale so the tool's non-ASCII messages match the UTF-8 decoding of
        // stdout.
        info.Environment["LANG"] = "C.UTF-8";
        // Lets a test run the tool with PATH set to the temp folder, where no erlc can be found.
        if (path != null) info.Environment["PATH"] = path;
        using var p = Process.Start(info)!;
        // Reading starts before any input is written, so a full stdout pipe cannot stall the child
        // while the test writes.
        var output = p.StandardOutput.ReadToEndAsync();
        p.StandardInput.Write(input);
        // Closing stdin ends the prompt even when the input has no exit line.
        p.StandardInput.Close();
        var ended = p.WaitForExit(120000);
        // A hung process is killed before the assertion fails, so it does not outlive the test.
        if (!ended) p.Kill();
        Assert.True(ended, "emc did not end");
        return output.Result;
    }

    bool Compiled(string module, string outdir = "ebin") => File.Exists(Path.Combine(dir, outdir, module + ".beam"));

    void ErlangTree()
    {
        // Module a needs this header for its macro, b is plain, and c has a syntax error at 3:8.
        Write("include/h.hrl", "-define(X, 1).\n");
        Write("src/a.erl", "-module(a).\n-include(\"h.hrl\").\n-export([f/0]).\nf() -> ?X.\n");
        Write("src/b.erl", "-module(b).\n-export([g/0]).\ng() -> 2.\n");
        Write("src/sub/c.erl", "-module(c).\n-export([h/0]).\nh() -> .\n");
    }

    [Fact]
    public void BannerAtStartAndVer() =>
        Assert.Equal(2, Regex.Matches(Emc("", "ver\n"), @"emc 1\.0\.0").Count);

    [Fact]
    public void HelpTypedAndSlashQuestionAsArgument()
    {
        Assert.Contains("Usage: emc [/?]", Emc("", "help\n"));
        Assert.Contains("Usage: emc [/?]", Emc("/?"));
    }

    [Fact]
    public void PromptSkipsCommentsReportsBadLinesAndEndsAtExit()
    {
        // The comment line must create no folder, and nothing after exit runs, so stat never
        // prints rootpath.
        var output = Emc("", "% o skipped\n\nfoo bar\no\nexit\nstat\n");
        Assert.False(Directory.Exists(Path.Combine(dir, "skipped")));
        Assert.Contains("无效的指令 foo bar\n", output);
        Assert.Matches(@"(?m)^\S.* o$", output);
        Assert.DoesNotContain("rootpath", output);
    }

    [Fact]
    public void ErrorOnConfirmsEachCommandUntilOff()
    {
        var output = Emc("", "error on\nwkdir\nerror off\nstat\n");
        Assert.Contains("error on 执行完成.\n>> 工作路径:", output);
        Assert.Contains("wkdir 执行完成.\n>> ", output);
        Assert.DoesNotContain("stat 执行完成.", output);
    }

    [Fact]
    public void StatShowsTheSettings()
    {
        // i replaces the include list, i+ adds without duplicating inc3, and i- removes, leaving
        // [inc, inc3].
        var output = Emc("", "i inc\ni+ inc2\ni+ inc3\ni+ inc3\ni- inc2\ndebug on\narg +warn_all\nclear on\nerror on\nstat\n");
        Assert.Contains("debug:True", output);
        Assert.Contains("otherargs:\"+warn_all\"", output);
        Assert.Contains("must_rebulid:True", output);
        Assert.Contains("error:True", output);
        Assert.Contains("include:[inc,\r\ninc3]", output);
    }

    [Fact]
    public void Utf8OutKeepsTheScriptRunning()
    {
        Write("u.emc", "utf8 out\nstat\n");
        Assert.Contains("rootpath:", Emc("u.emc"));
    }

    [Fact]
    public void FileCompilesWithIncludesAndPrintsErlcMessages()
    {
        ErlangTree();
        Write("src/w.erl", "-module(w).\n-export([f/1]).\nf(X) -> 1.\n");
        // A missing source file must produce no output naming it.
        var output = Emc("", "o ebin\nfile src/a.erl\nfile src/w.erl\nfile src/none.erl\n");
        Assert.True(Compiled("a") && Compiled("w"));
        Assert.Contains("variable 'X' is unused", output);
        Assert.DoesNotContain("none", output);
    }

    [Fact]
    public void WorkPathAndSettingsReachErlc()
    {
        Write("work/src/b.erl", "-module(b).\n-export([g/0]).\ng() -> 2.\n");
        var work = Path.Combine(dir, "work");
        var output = Emc("", $"wkdir {work}\no out\ni inc\ndebug on\narg +warn_all +report\nfile src/b.erl\n");
        Assert.Contains("工作路径:" + work + "/\n", output);
        // Fixes the order of erlc arguments: debug, includes, output folder, extra args, then the
        // quoted file.
        Assert.Contains("编译: +debug_info -I \"inc\" -o out +warn_all +report \"src/b.erl\"", output);
        Assert.True(Compiled("b", "work/out"));
    }

    [Fact]
    public void DirCompilesOneFolderAndRootItsSubfolders()
    {
        ErlangTree();
        // dir compiles only the top level of src, so c.erl in the subfolder never appears.
        var output = Emc("", "o ebin\ndir src\ndir nowhere\n");
        Assert.True(Compiled("a") && Compiled("b"));
        // With no include set, ./include is passed by default.
        Assert.Matches(@"\[\d+:\d+\] 编译: -I ""./include"" -o ebin ""src/b.erl""", output);
        Assert.DoesNotContain("c.erl", output);
        Assert.Single(Regex.Matches(output, "执行时间:.*秒."));
        // root also descends into subfolders, so the syntax error in c is reported.
        output = Emc("", "o ebin\nclear on\nroot src\n");
        Assert.Contains("src/a.erl", output);
        Assert.Contains("src/sub/c.erl:3:8: syntax error before: '.'", output);
        output = Emc("", "o ebin\nclear on\ndir src\n", path: dir);
        Assert.Single(Regex.Matches(output, "执行时间:.*秒."));
    }

    [Fact]
    public void UpToDateModulesAreNotCompiledAgain()
    {
        ErlangTree();
        Emc("", "o ebin\nroot src\n");
        Assert.DoesNotContain("src/a.erl", Emc("", "o ebin\nroot src\n"));
        // Moving a.erl's write time a minute ahead makes it newer than its .beam, so only a is
        // rebuilt.
        File.SetLastWriteTime(Path.Combine(dir, "src/a.erl"), DateTime.Now.AddMinutes(1));
        var output = Emc("", "o ebin\nroot src\n");
        Assert.Contains("src/a.erl", output);
        Assert.DoesNotContain("src/b.erl", output);
    }

    [Fact]
    public void ScriptRunsItsLines()
    {
        ErlangTree();
        Write("build.emc", "% build\no ebin\nfile src/b.erl\n");
        Emc("build.emc");
        Assert.True(Compiled("b"));
    }

    [Fact]
    public void SublimeProjectRunsItsLowerCasedScript()
    {
        ErlangTree();
        Write("proj.emc", "o ebin\nfile src/b.erl\n");
        // The project file's base name is lower-cased to find proj.emc.
        Emc("Proj.sublime-project");
        Assert.True(Compiled("b"));
    }

    [Fact]
    public void ArgumentsRunAsCommandsAndErlFilesCompile()
    {
        ErlangTree();
        // The quoted argument is one command, and a bare .erl argument is compiled.
        var output = Emc("\"o ebin\" i+ more src/b.erl stat");
        Assert.True(Compiled("b"));
        Assert.Contains("编译: -I \"./include\" -I \"more\" -o ebin \"src/b.erl\"", output);
        Assert.Contains("outdir:\"ebin\"", output);
    }
}

/*
 * Tests a compiler wrapper end to end by starting it as a separate mono process in a fresh
 * temporary directory and comparing its exit code and standard output with exact expected text.
 * Each test writes sources with Write, calls Run or RunAs, then checks the returned pair and any
 * files produced. Only standard output is captured.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CCWrapper.Tests
{
    public class WrapperTests
    {
        /// <summary>
        /// Found by going four folders up from the test binary's folder, so it depends on the build
        /// output layout.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));

        /// <summary>
        /// xUnit makes a new instance for each test, so each test works in its own directory.
        /// </summary>
        readonly string Dir = Directory.CreateTempSubdirectory("ccwrap").FullName;

        string Write(string name, string text)
        {
            var path = Path.Combine(Dir, name);
            // Creates missing parent folders, so that names like "Src/Hello.cpp" can be written.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        // Starts the wrapper under mono as a user does, in Dir, with stubs/ first on PATH and
        // gcc's plain-ASCII messages.
        (int Exit, string Out) RunAs(string exe, params string[] args)
        {
            var start = new ProcessStartInfo("mono") { WorkingDirectory = Dir, RedirectStandardOutput = true };
            start.ArgumentList.Add(exe);
            foreach (var arg in args) start.ArgumentList.Add(arg);
            start.Environment["PATH"] = Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            start.Environment["LC_ALL"] = "C";
            using var process = Process.Start(start);
            // Reading all output before waiting keeps the child from blocking on a full pipe.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        (int Exit, string Out) Run(params string[] args) => RunAs(Path.Combine(AppContext.BaseDirectory, "arm-wrap.exe"), args);

        [Fact]
        public void CompilesTheSourceUnderItsOwnPath()
        {
            Write("Src/Hello.cpp", "int main() { return 0; }\n");

            // The output name contains a space and must reach the compiler as one argument.
            var result = Run("-c", "Src/Hello.cpp", "-o", "hello world.o");

            Assert.Equal((0, ""), result);
            Assert.True(File.Exists(Path.Combine(Dir, "hello world.o")));
            // Same build with the options in another order; on Unix the trailing backslash is part
            // of the file name.
            Assert.Equal((0, ""), Run("-o", "hello world\\", "-c", "Src/Hello.cpp"));
            Assert.True(File.Exists(Path.Combine(Dir, "hello world\\")));
        }

        [Fact]
        public void TranslatesGccErrors()
        {
            var bad = Write("bad.cpp", "int main() { return x; }\n");
            var message = " : error: 'x' was not declared in this scope\n";
            Assert.Equal((1, bad + "(1,21)" + message), Run("bad.cpp"));
            Assert.Equal((1, bad + "(1)" + message), Run("bad.cpp", "-fno-show-column"));

            Write("nest.cpp", "#include \"b.h\"\nint main() { return f(); }\n");
            Write("b.h", "#include \"c.h\"\n");
            var header = Write("c.h", "int f() { return y; }\n");
            // An error in a header two includes deep is reported against that header's own path.
            Assert.Equal((1, header + "(1,18) : error: 'y' was not declared in this scope\n"), Run("nest.cpp"));

            var inc = Write("inc.cpp", "#include \"missing.h\"\nint main() {}\n");
            Assert.Equal((1, inc + "(1,10) : fatal error: missing.h: No such file or directory\n"), Run("inc.cpp"));

            var tpl = Write("tpl.cpp", "template <class T> void f(T t) { t.g(); }\nint main() { f(1); }\n");
            Assert.Equal((1, tpl + "(2) :   required from here\n" + tpl + "(1) : error: request for member 'g' in 't', which is of non-class type 'int'\n"), Run("tpl.cpp", "-fno-show-column"));
        }

        [Fact]
        public void ReportsDriverMessages()
        {
            Write("hello.cpp", "int main() { return 0; }\n");

            var result = Run("hello.cpp", "-fbogus");

            Assert.Equal(1, result.Exit);
            // Contains is used because the output may hold more than this line.
            Assert.Contains("error arm-xcc:  unrecognized command-line option '-fbogus'", result.Out);
        }

        [Fact]
        public void RefusesCallsItCannotServe()
        {
            Write("hello.cpp", "int main() { return 0; }\n");
            var plain = Path.Combine(Dir, "CCWrapper.exe");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "arm-wrap.exe"), plain);

            // Both a call with -c and no source and the same binary copied under another file name
            // must print exactly this line and exit with 1.
            Assert.Equal((1, "CCWrapper Error!\n"), Run("-c"));
            Assert.Equal((1, "CCWrapper Error!\n"), RunAs(plain, "hello.cpp"));
        }
    }
}

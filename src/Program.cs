/*
 * Runs a sibling compiler whose name is this executable's name with everything from its last '-'
 * replaced by "-xcc". It passes the last .cpp argument as an absolute path and every other
 * argument as a quoted option. On a nonzero exit it rewrites gcc-style "file:line:col: text"
 * errors from standard error into "file(line,col) :text" lines on standard output. Any exception
 * prints a fixed message and returns 1, including a missing .cpp argument or a name without '-'.
 */
using System;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace CCWrapper
{
    class Program
    {
        static bool IsNumeric(string Value)
        {
            int result;
            return int.TryParse(Value, NumberStyles.Integer, CultureInfo.CurrentCulture, out result);
        }

        static string QuoteArgument(string Value)
        {
            // Arguments with no space, tab or quote pass unchanged, so -O2 stays -O2.
            if (Value.IndexOf(' ') < 0 && Value.IndexOf('\t') < 0 && Value.IndexOf('"') < 0) return Value;
            // Backslashes are doubled where they come before a quote or the closing quote, so
            // that they stay literal.
            Value = Regex.Replace(Value, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled so they cannot escape the closing quote: C:\my dir\
            // becomes "C:\my dir\\".
            return "\"" + Regex.Replace(Value, @"(\\+)\z", "$1$1") + "\"";
        }

        static int Main(string[] args)
        {
            try
            {
                string cc = Path.GetFileNameWithoutExtension(Application.ExecutablePath);
                // For arm-gcc.exe the base name is arm-gcc, giving arm-xcc. Without a '-',
                // Substring gets -1 and throws into the catch.
                cc = cc.Substring(0, cc.LastIndexOf('-')) + "-xcc";

                string Main = string.Empty;
                string Options = string.Empty;

                for (int i = 0; i < args.Length; ++i)
                {
                    // Only the last ".cpp" argument is kept as the source, made absolute.
                    // Every other argument becomes an option, in its original order.
                    if (args[i].ToLower().EndsWith(".cpp")) Main = Path.GetFullPath(args[i]); else Options += QuoteArgument(args[i]) + " ";
                }

                // With no .cpp argument there is nothing to compile, so this falls to the generic
                // error path.
                if (string.IsNullOrEmpty(Main)) throw new Exception();

                Process process = new Process();
                process.StartInfo.FileName = cc;
                process.StartInfo.Arguments = "\"" + Main + "\" " + Options;
                process.StartInfo.WorkingDirectory = Environment.CurrentDirectory;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardError = true;
                process.Start();

                StreamReader strerr = new StreamReader(process.StandardError.BaseStream, Encoding.UTF8);
                // Standard error is read to its end before WaitForExit, so a full pipe cannot
                // block both processes.
                var err = strerr.ReadToEnd();

                process.WaitForExit();

                // On success, everything on standard error, warnings included, is discarded.
                if (process.ExitCode != 0)
                {
                    foreach (var e in err.Split('\n'))
                    {
                        var line = e.Trim();

                        if (line.ToLower().StartsWith(cc.ToLower() + ":"))
                        {
                            // For "arm-xcc: error: no input", two colon fields are cut off,
                            // leaving " no input".
                            var message = e.Substring(e.IndexOf(':') + 1);
                            message = message.Substring(message.IndexOf(':') + 1);
                            Console.WriteLine("error {0:S}: {1:S}", cc, message);

                            continue;
                        }

                        if (line.ToLower().StartsWith("in file included from "))
                        {
                            continue;
                        }

                        // Drive colons become '|' so they are not split on: "C:\src\a.cpp:12:5: x"
                        // gives fields c|\src\a.cpp, 12, 5, " x".
                        var fields = line.ToLower().Replace(":\\", "|\\").Split(':');
                        if (fields[0].Contains(".cpp") || fields[0].Contains(".h"))
                        {
                            // Lines with fewer ':' than the two of "a.cpp:1: text", such as gcc's
                            // quoted source lines, and the "from a.cpp:1:" lines that go on from
                            // "In file included from", with nothing after their line, are dropped.
                            if (fields.Length < 3 || fields[2].Length == 0) continue;

                            var rest = e.Replace(":\\", "|\\");
                            // The drive colon is restored in the printed file name.
                            var FILE = rest.Substring(0, rest.IndexOf(':')).Replace("|\\", ":\\");

                            rest = rest.Substring(rest.IndexOf(':') + 1);
                            var LINE = rest.Substring(0, rest.IndexOf(':')).Trim();

                            if (!IsNumeric(LINE)) continue;

                            rest = rest.Substring(rest.IndexOf(':') + 1);
                            var CHAR = rest.Split(':')[0].Trim();

                            // A non-numeric column means the text follows the line number
                            // directly, so "a.cpp:12: note" prints as "a.cpp(12) : note".
                            if (!IsNumeric(CHAR))
                            {
                                Console.WriteLine("{0:S}({1:S}) :{2:S}", FILE, LINE, rest);
                            }
                            else {
                                rest = rest.Substring(rest.IndexOf(':') + 1);
                                // "C:\src\a.cpp:12:5: error: x" prints as "C:\src\a.cpp(12,5) :
                                // error: x".
                                Console.WriteLine("{0:S}({1:S},{2:S}) :{3:S}", FILE, LINE, CHAR, rest);
                            }

                            continue;
                        }
                    }
                }

                // The compiler's exit code is returned unchanged.
                return process.ExitCode;
            }
            catch (Exception)
            {
                Console.WriteLine("CCWrapper Error!");
                return 1;
            }
        }
    }
}

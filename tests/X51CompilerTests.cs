/*
 * Runs X51Compiler on real Unix programs in fresh temp folders and checks what callers see: which
 * lines the output and error getters return, in what order, and when Finished turns true. The
 * tests read by polling the getters until they return "".
 */
namespace x51_tools
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using Xunit;

    public class X51CompilerTests
    {
        static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(path);
            return path;
        }

        // Reads as a caller does: poll Finished(), then take lines until the getters return "".
        static List<string>[] ReadAll(X51Compiler compiler)
        {
            List<string>[] lines = { new List<string>(), new List<string>() };
            bool done = false;
            while (!done)
            {
                // Finished is checked before the drain, so the pass after it turns true still
                // collects the last lines.
                done = compiler.Finished();
                string line;
                while ((line = compiler.GetOutputString()) != "")
                    lines[0].Add(line);
                while ((line = compiler.GetErrorString()) != "")
                    lines[1].Add(line);
                Thread.Sleep(10);
            }
            return lines;
        }

        [Fact]
        public void ExecuteFile_gives_decoded_lines_in_order_and_errors()
        {
            string folder = NewFolder();
            File.WriteAllBytes(Path.Combine(folder, "out.txt"),
                Encoding.GetEncoding("GB2312").GetBytes("第一行\n\n  \nsecond\n第三行\n"));
            X51Compiler compiler = new X51Compiler();

            // cat prints out.txt and then fails on the missing name, giving one error line, and
            // the call must return a positive value.
            Assert.True(compiler.ExecuteFile("/bin/cat", "out.txt no-such-file", folder) > 0);
            List<string>[] lines = ReadAll(compiler);

            // The empty and space-only lines are expected to be dropped and the GB2312 bytes
            // decoded back into the original text.
            Assert.Equal(new[] { "第一行", "second", "第三行" }, lines[0]);
            Assert.Contains("no-such-file", Assert.Single(lines[1]));
        }

        [Fact]
        public void ExecuteFile_loses_no_line_read_while_written()
        {
            // Lines are read as fast as they are written, for a few runs, as a race shows itself only at times.
            string folder = NewFolder();
            for (int run = 0; run < 20; run++)
            {
                X51Compiler compiler = new X51Compiler();
                compiler.ExecuteFile("/usr/bin/seq", "10000", folder);
                List<string> lines = new List<string>();
                string line;
                // Lines are taken one at a time while the program runs, and ReadAll then collects
                // whatever remains; the combined list must be 1 to 10000 with none lost or
                // repeated.
                while (!compiler.Finished())
                    if ((line = compiler.GetOutputString()) != "")
                        lines.Add(line);
                lines.AddRange(ReadAll(compiler)[0]);

                Assert.Equal(Enumerable.Range(1, 10000).Select(i => i.ToString()), lines);
            }
        }

        [Fact]
        public void ExecuteFile_hands_back_lines_while_running_in_order()
        {
            string folder = NewFolder();
            X51Compiler compiler = new X51Compiler();

            // The shell prints 1 and 2, then waits until a file named go exists in the work folder
            // before printing 3.
            compiler.ExecuteFile("/bin/sh", "-c \"echo 1; echo 2; while [ ! -e go ]; do sleep 0.1; done; echo 3\"", folder);
            string first = "";
            for (int i = 0; i < 1000 && first == ""; i++)
            {
                first = compiler.GetOutputString();
                Thread.Sleep(10);
            }

            // The first line must arrive while the program is still blocked, and a line already
            // taken is not returned again, so ReadAll later sees only 2 and 3.
            Assert.Equal("1", first);
            Assert.False(compiler.Finished());
            File.WriteAllText(Path.Combine(folder, "go"), "");
            Assert.Equal(new[] { "2", "3" }, ReadAll(compiler)[0]);
        }

        [Fact]
        public void ExecuteCommand_runs_command_line_in_work_folder()
        {
            string folder = NewFolder();
            File.WriteAllText(Path.Combine(folder, "a.c"), "");
            File.WriteAllText(Path.Combine(folder, "b.c"), "");
            X51Compiler compiler = new X51Compiler();

            // The test expects the glob to expand to the two files and the redirect to reach the
            // error lines.
            compiler.ExecuteCommand("ls *.c; echo warn >&2", folder);
            List<string>[] lines = ReadAll(compiler);

            Assert.Equal(new[] { "a.c", "b.c" }, lines[0]);
            Assert.Equal(new[] { "warn" }, lines[1]);
        }

        [Fact]
        public void Nothing_started_is_finished_and_empty()
        {
            X51Compiler compiler = new X51Compiler();

            Assert.True(compiler.Finished());
            Assert.Equal("", compiler.GetOutputString());
            Assert.Equal("", compiler.GetErrorString());
        }
    }
}

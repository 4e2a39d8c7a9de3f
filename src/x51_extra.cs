/*
 * Runs an external program or a cmd.exe command line with redirected streams and hands its stdout
 * and stderr lines to a polling caller one at a time. Each stream has a pair of lists: the event
 * handlers append incoming lines to one list while GetOutputString and GetErrorString take lines
 * from the other. All four of these methods are synchronized on the instance, so a swap and a read
 * never interleave. Callers start a process, poll the getters and call Finished; once it returns
 * true, the getters also drain the list the handlers were still filling.
 */
namespace x51_tools
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;

    public class X51Compiler
    {
        Process proc;
        bool is_running;
        /// <summary>
        /// Index of the list the getters read from; the handlers write to the list at 1 -
        /// cur_output_idx, and cur_error_idx follows the same scheme for stderr.
        /// </summary>
        int cur_output_idx;
        List<string> []output_buffer;
        int cur_error_idx;
        List<string>[] error_buffer;

        public X51Compiler()
        {
            proc = null;
            is_running = false;
            cur_output_idx = 0;
            output_buffer = new List<string>[2];
            output_buffer[0] = new List<string>();
            output_buffer[1] = new List<string>();
            cur_error_idx = 0;
            error_buffer = new List<string>[2];
            error_buffer[0] = new List<string>();
            error_buffer[1] = new List<string>();
        }

        /// <summary>
        /// Starts file_path with arguments param_str in work_path, begins asynchronous reading of
        /// both streams and returns the process id. A later call replaces proc, so Finished only
        /// tracks the newest process.
        /// </summary>
        public int ExecuteFile(string file_path, string param_str, string work_path)
        {
            proc = new Process();
            proc.StartInfo.WorkingDirectory = work_path;
            proc.StartInfo.StandardOutputEncoding = Encoding.GetEncoding("GB2312");
            proc.StartInfo.StandardErrorEncoding = Encoding.GetEncoding("GB2312");
            proc.StartInfo.FileName = file_path;
            proc.StartInfo.Arguments = param_str;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardInput = true;
            proc.StartInfo.RedirectStandardError = true;
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.Verb = "runas";
            proc.EnableRaisingEvents = true;
            proc.ErrorDataReceived += ErrorRedirect;
            proc.OutputDataReceived += OutputRedirect;

            proc.Start();
            proc.BeginErrorReadLine();
            proc.BeginOutputReadLine();

            is_running = true;
            return proc.Id;
        }

        public int ExecuteCommand(string cmd_str, string work_path)
        {
            proc = new Process()
            {
                StartInfo =
                {
                    WorkingDirectory = work_path,
                    FileName = "cmd.exe",
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };
            proc.ErrorDataReceived += ErrorRedirect;
            proc.OutputDataReceived += OutputRedirect;

            proc.Start();
            proc.BeginErrorReadLine();
            proc.BeginOutputReadLine();

            // cmd.exe runs cmd_str and then the chained exit, so the shell ends after the command
            // and Finished can report completion.
            proc.StandardInput.WriteLine(cmd_str + "&exit");
            proc.StandardInput.AutoFlush = true;
            
            is_running = true;
            return proc.Id;
        }

        public bool Finished()
        {
            if (proc == null)
                return true;

            if (!is_running)
                return true;

            if (!proc.HasExited)
                return false;
            
            // The parameterless WaitForExit also waits for the asynchronous readers to reach end
            // of stream, so every line has reached the handlers before is_running is cleared and
            // the getters start draining.
            proc.WaitForExit();
            is_running = false;
            return true;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public string GetOutputString()
        {
            // While running, only the read-side list is used; the newest line stays in the
            // write-side list until another line arrives and the handler swaps.
            if (is_running)
            {
                if (output_buffer[cur_output_idx].Count <= 0)
                    return "";

                string res = output_buffer[cur_output_idx][0];
                output_buffer[cur_output_idx].RemoveAt(0);
                return res;
            }
            else
            {
                // After exit, an empty read side is swapped once so lines left in the write-side
                // list are drained. An empty string means no line is ready, which never collides
                // with real data because the handlers drop whitespace-only lines.
                if (output_buffer[cur_output_idx].Count <= 0)
                    cur_output_idx = 1 - cur_output_idx;

                if (output_buffer[cur_output_idx].Count <= 0)
                    return "";
                else
                {
                    string res = output_buffer[cur_output_idx][0];
                    output_buffer[cur_output_idx].RemoveAt(0);
                    return res;
                }
            }
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        public string GetErrorString()
        {
            // Same scheme as GetOutputString, applied to the stderr lists.
            if (is_running)
            {
                if (error_buffer[cur_error_idx].Count <= 0)
                    return "";

                string res = error_buffer[cur_error_idx][0];
                error_buffer[cur_error_idx].RemoveAt(0);
                return res;
            }
            else
            {
                if (error_buffer[cur_error_idx].Count <= 0)
                    cur_error_idx = 1 - cur_error_idx;

                if (error_buffer[cur_error_idx].Count <= 0)
                    return "";
                else
                {
                    string res = error_buffer[cur_error_idx][0];
                    error_buffer[cur_error_idx].RemoveAt(0);
                    return res;
                }
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        void OutputRedirect(object sender, DataReceivedEventArgs content)
        {
            // Null, sent at end of stream, and whitespace-only lines are not stored.
            if (String.IsNullOrWhiteSpace(content.Data))
                return;

            // Swaps only when the read side is empty, then appends to the other list. Tracing from
            // cur_output_idx 0 with both lists empty: line a flips the index to 1 and goes to list
            // 0. Line b then finds list 1 empty, flips the index back to 0 and goes to list 1, so
            // the getter now sees a while b waits.
            if (output_buffer[cur_output_idx].Count <= 0)
                cur_output_idx = 1 - cur_output_idx;

            output_buffer[1 - cur_output_idx].Add(content.Data);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        void ErrorRedirect(object sender, DataReceivedEventArgs content)
        {
            if (String.IsNullOrWhiteSpace(content.Data))
                return;

            // Mirrors OutputRedirect for stderr lines.
            if (error_buffer[cur_error_idx].Count <= 0)
                cur_error_idx = 1 - cur_error_idx;

            error_buffer[1 - cur_error_idx].Add(content.Data);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ObdeNix.ALPR.WebServer.Helpers
{
    /// <summary>
    /// Runs ffmpeg and ffprobe as child processes, for the playback media and the video export.
    /// </summary>
    public static class MediaProcess
    {
        /// <summary>Starts the tool with standard output redirected; its errors go to this process's standard error.</summary>
        public static Process Start(string tool, IEnumerable<string> args)
        {
            var info = new ProcessStartInfo(tool)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                CreateNoWindow = true
            };
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            var process = Process.Start(info);
            process.StandardInput.Close();
            return process;
        }

        /// <summary>
        /// Runs the tool to the end and returns its standard output; a non-zero exit throws
        /// InvalidOperationException with the code "&lt;tool&gt;_failed".
        /// </summary>
        public static string Run(string tool, IEnumerable<string> args)
        {
            using (var process = Start(tool, args))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(tool + "_failed");
                }
                return output;
            }
        }
    }
}

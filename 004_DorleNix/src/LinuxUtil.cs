using System;
using System.Diagnostics;

namespace DorleNix {
    public static class LinuxUtil {
        /// <summary>
        /// Runs a program without a shell and returns its exit code. stdout is read fully before
        /// stderr, so a child that writes more stderr than the pipe can hold before it closes
        /// stdout can deadlock.
        /// </summary>
        public static int Exec(string command, string arguments, out string output, out string error)
        {
            Process proc = Process.Start(new ProcessStartInfo()
            {
                FileName = command,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                Arguments = arguments
            });
        
            output = proc.StandardOutput.ReadToEnd();
            error = proc.StandardError.ReadToEnd();
            proc.WaitForExit();
            return proc.ExitCode;
        }
        
        /// <summary>
        /// Throws with the stderr text when the exit code is not zero.
        /// </summary>
        public static void Exec(string command, string arguments, out string output)
        {
            string error;
            if(0 != Exec(command, arguments, out output, out error))
            {
                throw new Exception(error);
            }
        }
    }
}

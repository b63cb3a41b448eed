using System;
using System.Diagnostics;

namespace DorleNix {
    public static class LinuxUtil {
        /// <summary>
        /// Runs a program without a shell and returns its exit code. stderr is read while stdout
        /// is, so a child that fills either pipe does not block.
        /// </summary>
        public static int Exec(string command, string arguments, out string output, out string error)
        {
            using (Process proc = Process.Start(new ProcessStartInfo()
            {
                FileName = command,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                Arguments = arguments
            }))
            {
                var errorTask = proc.StandardError.ReadToEndAsync();
                output = proc.StandardOutput.ReadToEnd();
                error = errorTask.Result;
                proc.WaitForExit();
                return proc.ExitCode;
            }
        }
        
        /// <summary>
        /// Throws with the stderr text when the exit code is not zero.
        /// </summary>
        public static void Exec(string command, string arguments, out string output)
        {
            if(0 != Exec(command, arguments, out output, out string error))
            {
                throw new Exception(error);
            }
        }
    }
}

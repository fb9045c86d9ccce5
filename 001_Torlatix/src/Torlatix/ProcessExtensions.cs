using System.Diagnostics;
using System.IO;

namespace Torlatix
{
    /// <summary>
    /// Process details read from /proc.
    /// </summary>
    static class ProcessExtensions
    {
        /// <summary>
        /// The class byte of the process's executable image is 2 for 64-bit code.
        /// </summary>
        public static bool Is64Bitness(this Process process)
        {
            using (FileStream image = File.OpenRead("/proc/" + process.Id + "/exe"))
            {
                image.Position = 4;
                return image.ReadByte() == 2;
            }
        }

        /// <summary>
        /// The parent process, or null when there is none or it has ended.
        /// </summary>
        public static Process GetParent(this Process process)
        {
            // The fields after the parenthesized command name are the state and the parent id.
            string stat = File.ReadAllText("/proc/" + process.Id + "/stat");
            int parentId = int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
            try
            {
                return parentId > 0 ? Process.GetProcessById(parentId) : null;
            }
            catch (System.ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Ends the process and waits until it has gone.
        /// </summary>
        public static void Stop(this Process process)
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}

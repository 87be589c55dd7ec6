using System.IO;
using System.Linq;
using Xunit;
using ObleRix.API.HAL;
using Zalretec.SequenceDownUploader.HW.API;

// The tests share the stand-in drives and the library's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObleRix.Tests
{
    /// <summary>
    /// Starts connections as a caller does; the tests run under stubs/drives, which links COM1 to
    /// COM4 in the folder it runs from.
    /// </summary>
    internal static class Drives
    {
        /// <summary>
        /// The test host runs in its output folder; the ports are named from the caller's folder.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void EnterCallersFolder()
        {
            Directory.SetCurrentDirectory(System.Environment.GetEnvironmentVariable("PWD"));
        }

        internal static Connection Connect(string port)
        {
            MotorControl.SetPreventDownloadingBool(false);
            return MotorControl.SearchDevice(port);
        }

        /// <summary>
        /// True while this process holds a file handle on the terminal behind the port's link.
        /// </summary>
        internal static bool HeldOpen(string port)
        {
            string device = new FileInfo(port).ResolveLinkTarget(true).FullName;
            return new DirectoryInfo("/proc/self/fd").GetFiles().Any(fd => fd.LinkTarget == device);
        }
    }
}

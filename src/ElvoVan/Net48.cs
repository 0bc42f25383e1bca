using System.Runtime.InteropServices;

// What the source calls and net48 lacks. ApplicationConfiguration.cs has no namespace, so this file has none either.
internal enum HighDpiMode { SystemAware }

internal static class Net48Extensions
{
    [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();

    /// <summary>
    /// Gives net48 the static double.IsFinite that newer runtimes have; NaN and both infinities
    /// count as not finite.
    /// </summary>
    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(Application)
    {
        // net48 sets system DPI awareness per process; elsewhere there is nothing to set.
        public static bool SetHighDpiMode(HighDpiMode mode) =>
            Environment.OSVersion.Platform == PlatformID.Win32NT && SetProcessDPIAware();
    }
}

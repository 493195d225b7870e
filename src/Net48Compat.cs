// Members that .NET Framework 4.8 lacks and no package supplies, shaped like their .NET
// counterparts so the code that calls them reads the same on both.
using System.Reflection;
using System.Text;

namespace System.Windows.Forms
{
    internal enum HighDpiMode { PerMonitorV2 }

    internal static class ApplicationCompat
    {
        extension(Application)
        {
            /// <summary>.NET Framework takes the DPI mode from configuration, so this changes nothing.</summary>
            public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
        }
    }
}

namespace System
{
    internal static class ArrayCompat
    {
        extension(Array)
        {
            public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
        }
    }
}

namespace System.Drawing
{
    internal static class GraphicsCompat
    {
        extension(Graphics graphics)
        {
            public void DrawRectangle(Pen pen, RectangleF rect) =>
                graphics.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
        }
    }
}

namespace System.Runtime.InteropServices
{
    internal static class MarshalCompat
    {
        extension(Marshal)
        {
            public static string? PtrToStringUTF8(IntPtr ptr)
            {
                if (ptr == IntPtr.Zero) return null;
                int length = 0;
                while (Marshal.ReadByte(ptr, length) != 0) length++;
                var bytes = new byte[length];
                Marshal.Copy(ptr, bytes, 0, length);
                return Encoding.UTF8.GetString(bytes);
            }
        }
    }

    internal delegate IntPtr DllImportResolver(string libraryName, Assembly assembly, DllImportSearchPath? searchPath);

    /// <summary>
    /// .NET Framework has no DllImport resolver hook. The resolver is called once for each library
    /// name that the assembly's DllImports use, so the copy it picks is loaded before the first call;
    /// on Windows a DllImport then binds to that loaded module.
    /// </summary>
    internal static class NativeLibrary
    {
        public static void SetDllImportResolver(Assembly assembly, DllImportResolver resolver)
        {
            var names = assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => m.GetCustomAttribute<DllImportAttribute>()?.Value)
                .Where(n => n != null)
                .Distinct();
            foreach (var name in names)
                resolver(name!, assembly, null);
        }

        public static bool TryLoad(string libraryPath, out IntPtr handle)
        {
            handle = Environment.OSVersion.Platform == PlatformID.Win32NT
                ? LoadLibraryW(libraryPath)
                : dlopen(libraryPath, RtldNow | RtldGlobal);
            return handle != IntPtr.Zero;
        }

        private const int RtldNow = 2, RtldGlobal = 0x100;

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string path);

        [DllImport("libc")]
        private static extern IntPtr dlopen(string path, int flags);
    }
}

/*
 * Binds the NDI native runtime for discovery, receiving, frame syncing and sending, and controls
 * where that DLL is loaded from. InitLoader installs a resolver for this assembly once; after
 * that, each P/Invoke whose library name contains "Processing.NDI" is resolved by probing a fixed
 * list of folders and caching the first handle loaded. Available must be read, or InitLoader
 * called, before any other import here is first used, or the default DLL search runs instead. The
 * sequential structs are passed to and filled by the native calls, and AllocUtf8 and ReadUtf8
 * carry strings across that boundary.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Seldenix.Transport;

/// <summary>Hand-written P/Invoke bindings for the NDI 6 runtime (<c>Processing.NDI.Lib.x64.dll</c>).
/// These mirror the structs in Processing.NDI.structs.h. The DLL is not shipped with the app; it is looked up
/// via NDI_RUNTIME_DIR_V6, NDI_RUNTIME_DIR_V5, the default NDI 6 Runtime folder, or the app folder.
/// </summary>
internal static class NdiNative
{
    /// <summary>
    /// Serves as both the DllImport library name and the file name that Resolve looks for in each
    /// candidate folder.
    /// </summary>
    private const string Dll = "Processing.NDI.Lib.x64.dll";
    private const CallingConvention Cc = CallingConvention.Cdecl;
    /// <summary>
    /// _loaderSet is checked once outside the lock for speed and again inside, so concurrent first
    /// callers install the resolver only once.
    /// </summary>
    private static readonly object LoaderLock = new();
    private static bool _loaderSet;
    /// <summary>
    /// Cached native handle, so later resolutions reuse the first loaded library instead of loading
    /// it again.
    /// </summary>
    private static IntPtr _ndiHandle;
    internal static void InitLoader()
    {
        if (_loaderSet) return;
        lock (LoaderLock)
        {
            if (_loaderSet) return;
            // SetDllImportResolver throws InvalidOperationException if this assembly already has a
            // resolver; that case is swallowed and still counts as set.
            try { NativeLibrary.SetDllImportResolver(typeof(NdiNative).Assembly, Resolve); }
            catch (InvalidOperationException) { }   // resolver already set
            _loaderSet = true;
        }
    }

    /// <summary>
    /// Returning IntPtr.Zero from a resolver makes the runtime fall back to its normal search,
    /// which is what happens for non-NDI names and when no folder holds the DLL.
    /// </summary>
    private static IntPtr Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        if (!libraryName.Contains("Processing.NDI", StringComparison.OrdinalIgnoreCase)) return IntPtr.Zero;
        // Folders are probed in this order; the first one that contains the file and loads wins.
        // An unset environment variable becomes "" and is skipped below.
        string[] dirs = {
            Environment.GetEnvironmentVariable("NDI_RUNTIME_DIR_V6") ?? "",
            Environment.GetEnvironmentVariable("NDI_RUNTIME_DIR_V5") ?? "",
            @"C:\Program Files\NDI\NDI 6 Runtime\v6",
            AppContext.BaseDirectory,
        };
        foreach (var d in dirs)
        {
            if (string.IsNullOrWhiteSpace(d)) continue;
            var full = Path.Combine(d, Dll);
            if (File.Exists(full))
            {
                // Once a handle is cached it is returned as soon as any probed folder contains the
                // file, without checking which copy was loaded.
                if (_ndiHandle != IntPtr.Zero) return _ndiHandle;
                // TryLoad reports failure instead of throwing, so a file that exists but cannot
                // load, for example a wrong-architecture build, moves the search on to the next
                // folder.
                if (NativeLibrary.TryLoad(full, out var h)) { _ndiHandle = h; return h; }
            }
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Each read installs the loader and calls NDIlib_initialize; a missing DLL or entry point
    /// surfaces as an exception and is reported as false.
    /// </summary>
    public static bool Available
    {
        get { try { InitLoader(); return initialize(); } catch { return false; } }
    }

    /// <summary>
    /// The native return is a one-byte C bool, so U1 is needed; the default four-byte BOOL
    /// marshalling would read extra garbage bytes.
    /// </summary>
    [DllImport(Dll, EntryPoint = "NDIlib_initialize", ExactSpelling = true, CallingConvention = Cc)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool initialize();
    [DllImport(Dll, EntryPoint = "NDIlib_destroy", ExactSpelling = true, CallingConvention = Cc)] public static extern void destroy();

    // --- find ---
    [DllImport(Dll, EntryPoint = "NDIlib_find_create_v2", ExactSpelling = true, CallingConvention = Cc)] public static extern IntPtr find_create_v2(in find_create_t p);
    [DllImport(Dll, EntryPoint = "NDIlib_find_destroy", ExactSpelling = true, CallingConvention = Cc)] public static extern void find_destroy(IntPtr p);
    /// <summary>
    /// Blocks up to timeout_ms and returns true if the source list changed in that time.
    /// </summary>
    [DllImport(Dll, EntryPoint = "NDIlib_find_wait_for_sources", ExactSpelling = true, CallingConvention = Cc)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool find_wait_for_sources(IntPtr p, uint timeout_ms);
    /// <summary>
    /// Returns a pointer to no_sources consecutive source_t entries owned by the finder; read them
    /// before the finder is destroyed.
    /// </summary>
    [DllImport(Dll, EntryPoint = "NDIlib_find_get_current_sources", ExactSpelling = true, CallingConvention = Cc)] public static extern IntPtr find_get_current_sources(IntPtr p, out uint no_sources);

    // --- receive ---
    [DllImport(Dll, EntryPoint = "NDIlib_recv_create_v3", ExactSpelling = true, CallingConvention = Cc)] public static extern IntPtr recv_create_v3(in recv_create_v3_t p);
    [DllImport(Dll, EntryPoint = "NDIlib_recv_destroy", ExactSpelling = true, CallingConvention = Cc)] public static extern void recv_destroy(IntPtr p);
    [DllImport(Dll, EntryPoint = "NDIlib_recv_connect", ExactSpelling = true, CallingConvention = Cc)] public static extern void recv_connect(IntPtr p, in source_t source);
    /// <summary>
    /// Frame slots are raw pointers, so a caller can pass IntPtr.Zero for frame kinds it does not
    /// want; the returned frame_type_e says which slot was filled.
    /// </summary>
    [DllImport(Dll, EntryPoint = "NDIlib_recv_capture_v2", ExactSpelling = true, CallingConvention = Cc)] public static extern frame_type_e recv_capture_v2(IntPtr p, IntPtr video, IntPtr audio, IntPtr metadata, uint timeout_ms);
    [DllImport(Dll, EntryPoint = "NDIlib_recv_capture_v3", ExactSpelling = true, CallingConvention = Cc)] public static extern frame_type_e recv_capture_v3(IntPtr p, IntPtr video, IntPtr audio_v3, IntPtr metadata, uint timeout_ms);
    /// <summary>
    /// A frame filled by recv_capture_v3 is released through this call, passing the same receiver
    /// handle.
    /// </summary>
    [DllImport(Dll, EntryPoint = "NDIlib_recv_free_audio_v3", ExactSpelling = true, CallingConvention = Cc)] public static extern void recv_free_audio_v3(IntPtr p, ref audio_frame_v3_t audio);
    // --- framesync: pulls fixed-size audio chunks (no_samples) and the latest video frame ---
    [DllImport(Dll, EntryPoint = "NDIlib_framesync_create", ExactSpelling = true, CallingConvention = Cc)] public static extern IntPtr framesync_create(IntPtr recv);
    [DllImport(Dll, EntryPoint = "NDIlib_framesync_destroy", ExactSpelling = true, CallingConvention = Cc)] public static extern void framesync_destroy(IntPtr sync);
    /// <summary>
    /// Fills audio with exactly no_samples samples at the requested rate and channel count; release
    /// it with framesync_free_audio on the same sync handle.
    /// </summary>
    [DllImport(Dll, EntryPoint = "NDIlib_framesync_capture_audio", ExactSpelling = true, CallingConvention = Cc)] public static extern void framesync_capture_audio(IntPtr sync, ref audio_frame_v2_t audio, int sample_rate, int no_channels, int no_samples);
    [DllImport(Dll, EntryPoint = "NDIlib_framesync_free_audio", ExactSpelling = true, CallingConvention = Cc)] public static extern void framesync_free_audio(IntPtr sync, ref audio_frame_v2_t audio);
    [DllImport(Dll, EntryPoint = "NDIlib_framesync_capture_video", ExactSpelling = true, CallingConvention = Cc)] public static extern void framesync_capture_video(IntPtr sync, ref video_frame_v2_t video, frame_format_type_e field_type);
    [DllImport(Dll, EntryPoint = "NDIlib_framesync_free_video", ExactSpelling = true, CallingConvention = Cc)] public static extern void framesync_free_video(IntPtr sync, ref video_frame_v2_t video);
    [DllImport(Dll, EntryPoint = "NDIlib_recv_free_video_v2", ExactSpelling = true, CallingConvention = Cc)] public static extern void recv_free_video_v2(IntPtr p, ref video_frame_v2_t video);
    [DllImport(Dll, EntryPoint = "NDIlib_recv_free_audio_v2", ExactSpelling = true, CallingConvention = Cc)] public static extern void recv_free_audio_v2(IntPtr p, ref audio_frame_v2_t audio);

    // --- send ---
    [DllImport(Dll, EntryPoint = "NDIlib_send_create", ExactSpelling = true, CallingConvention = Cc)] public static extern IntPtr send_create(in send_create_t p);
    [DllImport(Dll, EntryPoint = "NDIlib_send_destroy", ExactSpelling = true, CallingConvention = Cc)] public static extern void send_destroy(IntPtr p);
    /// <summary>
    /// The in modifier passes the frame by reference without copying; p_data must stay valid for
    /// the duration of the call.
    /// </summary>
    [DllImport(Dll, EntryPoint = "NDIlib_send_send_video_v2", ExactSpelling = true, CallingConvention = Cc)] public static extern void send_send_video_v2(IntPtr p, in video_frame_v2_t video);
    [DllImport(Dll, EntryPoint = "NDIlib_send_send_audio_v2", ExactSpelling = true, CallingConvention = Cc)] public static extern void send_send_audio_v2(IntPtr p, in audio_frame_v2_t audio);
    /// <summary>
    /// Returns the current number of receivers connected, waiting up to timeout_ms.
    /// </summary>
    [DllImport(Dll, EntryPoint = "NDIlib_send_get_no_connections", ExactSpelling = true, CallingConvention = Cc)] public static extern int send_get_no_connections(IntPtr p, uint timeout_ms);

    // ---- managed structs (match the SDK layout, including unused fields) -----------------------
    public enum recv_color_format_e { BGRX_BGRA = 0, UYVY_BGRA = 1, RGBX_RGBA = 2, UYVY_RGBA = 3, fastest = 100, best = 101 }
    /// <summary>
    /// Underlying type is int so the struct fields using it keep the native four-byte size.
    /// </summary>
    public enum recv_bandwidth_e : int { metadata_only = -10, audio_only = 10, lowest = 0, highest = 100 }
    public enum frame_format_type_e { progressive = 1, interlaced = 0, field_0 = 2, field_1 = 3 }
    public enum frame_type_e { none = 0, video = 1, audio = 2, metadata = 3, error = 4, status_change = 100 }

    /// <summary>
    /// Both fields point to NUL-terminated UTF-8 strings; read them with ReadUtf8 or set them from
    /// AllocUtf8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct source_t { public IntPtr p_ndi_name; public IntPtr p_url_address; }

    /// <summary>
    /// Field order and the one-byte bool must match the native header exactly, since
    /// LayoutKind.Sequential places fields in declaration order with native padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct find_create_t
    {
        [MarshalAs(UnmanagedType.U1)] public bool show_local_sources;
        public IntPtr p_groups;
        public IntPtr p_extra_ips;
    }

    /// <summary>
    /// A pointer-sized field after the bool forces padding, so changing the bool's marshalling size
    /// would shift p_ndi_recv_name.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct recv_create_v3_t
    {
        public source_t source_to_connect_to;
        public recv_color_format_e color_format;
        public recv_bandwidth_e bandwidth;
        [MarshalAs(UnmanagedType.U1)] public bool allow_video_fields;
        public IntPtr p_ndi_recv_name;
    }

    /// <summary>
    /// Both bools are one byte each, matching the native layout; p_ndi_name usually comes from
    /// AllocUtf8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct send_create_t
    {
        public IntPtr p_ndi_name;
        public IntPtr p_groups;
        [MarshalAs(UnmanagedType.U1)] public bool clock_video;
        [MarshalAs(UnmanagedType.U1)] public bool clock_audio;
    }

    /// <summary>
    /// Filled by capture calls and passed to send calls; every field, even ones the app ignores,
    /// must stay in this order and with these types.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct video_frame_v2_t
    {
        public int xres, yres;
        public uint FourCC;            // NDIlib_FourCC_type_e
        public int frame_rate_N, frame_rate_D;
        public float picture_aspect_ratio;
        public frame_format_type_e frame_format_type;
        public long timecode;
        /// <summary>
        /// p_data points to yres rows, each line_stride_in_bytes long, which can be longer than
        /// xres times the pixel size.
        /// </summary>
        public IntPtr p_data;
        public int line_stride_in_bytes;
        public IntPtr p_metadata;
        public long timestamp;
    }

    /// <summary>
    /// Planar float audio: channel c starts at p_data plus c times channel_stride_in_bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct audio_frame_v2_t
    {
        public int sample_rate, no_channels, no_samples;
        public long timecode;
        public IntPtr p_data;          // float32 planar
        public int channel_stride_in_bytes;
        public IntPtr p_metadata;
        public long timestamp;
    }
    /// <summary>
    /// Same as audio_frame_v2_t except for FourCC, which sits before p_data, so the two structs are
    /// not interchangeable.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct audio_frame_v3_t
    {
        public int sample_rate, no_channels, no_samples;
        public long timecode;
        public uint FourCC;
        public IntPtr p_data;
        public int channel_stride_in_bytes;
        public IntPtr p_metadata;
        public long timestamp;
    }

    /// <summary>
    /// Appends a NUL terminator so the native side sees a C string; "Cam" becomes four bytes. The
    /// block comes from AllocHGlobal and must be released by the caller with Marshal.FreeHGlobal.
    /// </summary>
    public static IntPtr AllocUtf8(string s)
    {
        byte[] b = Encoding.UTF8.GetBytes(s + "\0");
        var p = Marshal.AllocHGlobal(b.Length);
        Marshal.Copy(b, 0, p, b.Length);
        return p;
    }

    /// <summary>
    /// Maps a null native pointer to null instead of an empty string, so callers can tell an absent
    /// string from an empty one.
    /// </summary>
    public static string? ReadUtf8(IntPtr p) => p == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(p);
}

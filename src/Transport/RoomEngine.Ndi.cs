using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Seldenix.Transport;

public sealed partial class RoomEngine
{
    /// <summary>
    /// Names of the NDI sources seen on the network, local ones included. Empty when the NDI
    /// runtime can't be loaded.
    /// </summary>
    private static string[] ListNdi()
    {
        if (!NdiNative.Available) return Array.Empty<string>();
        var cfg = new NdiNative.find_create_t { show_local_sources = true };
        IntPtr find = NdiNative.find_create_v2(in cfg);
        if (find == IntPtr.Zero) return Array.Empty<string>();
        try
        {
            NdiNative.find_wait_for_sources(find, 1000);
            IntPtr list = NdiNative.find_get_current_sources(find, out uint count);
            return Enumerable.Range(0, (int)count)
                .Select(i => Marshal.PtrToStructure<NdiNative.source_t>(list + i * Marshal.SizeOf<NdiNative.source_t>()))
                .Select(s => NdiNative.ReadUtf8(s.p_ndi_name))
                .OfType<string>()
                .ToArray();
        }
        finally
        {
            NdiNative.find_destroy(find);
        }
    }
}

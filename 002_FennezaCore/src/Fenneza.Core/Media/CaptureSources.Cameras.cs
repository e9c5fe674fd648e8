/*
 * Lists the video capture devices present on Windows through SetupAPI, and returns an empty list
 * on any other system or when the device set can't be opened. It asks for the present devices
 * offering the camera interface, walks that set by index until enumeration fails, and reads each
 * device's friendly name, falling back to its description. Identical names appear once. The device
 * set is released in the finally block whether or not reading succeeds.
 */
using System.Runtime.InteropServices;

namespace Fenneza.Media;

public static partial class CaptureSources
{
    /// <summary>KSCATEGORY_VIDEO_CAMERA: the device interface every video capture device (webcam, capture card) offers.</summary>
    static readonly Guid VideoCamera = new("E5323777-F976-4F5B-9B55-B94699C46E44");

    /// <summary>The video capture devices attached now, by the name Windows shows for them.</summary>
    public static IEnumerable<ShareCamera> Cameras()
    {
        var found = new List<ShareCamera>();
        if (!OperatingSystem.IsWindows()) return found;
        var guid = VideoCamera;
        var set = SetupDiGetClassDevsW(ref guid, null, 0, DigcfPresent | DigcfDeviceInterface);
        // -1 is the invalid handle value, which SetupDiGetClassDevsW returns when it fails.
        if (set == -1) return found;
        try
        {
            // SetupAPI checks Size against the structure's marshalled size, so it must be set
            // before the first enumeration call.
            var device = new SpDevinfoData { Size = (uint)Marshal.SizeOf<SpDevinfoData>() };
            var name = new byte[512];
            for (uint i = 0; SetupDiEnumDeviceInfo(set, i, ref device); i++)
            {
                // size receives the byte count written, including the terminating null; a name
                // that does not fit the 512-byte buffer fails the call.
                if (!SetupDiGetDeviceRegistryPropertyW(set, ref device, SpdrpFriendlyName, out _, name, (uint)name.Length, out var size)
                    && !SetupDiGetDeviceRegistryPropertyW(set, ref device, SpdrpDeviceDesc, out _, name, (uint)name.Length, out size)) continue;
                var text = System.Text.Encoding.Unicode.GetString(name, 0, (int)size).TrimEnd('\0');
                // Empty names are skipped, and a name already listed is not added again.
                if (text.Length > 0 && found.All(c => c.Name != text)) found.Add(new ShareCamera(text));
            }
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
        return found;
    }

    /// <summary>
    /// These are DIGCF_PRESENT, DIGCF_DEVICEINTERFACE, SPDRP_DEVICEDESC and SPDRP_FRIENDLYNAME.
    /// </summary>
    const uint DigcfPresent = 0x2, DigcfDeviceInterface = 0x10, SpdrpDeviceDesc = 0x0, SpdrpFriendlyName = 0xC;

    /// <summary>
    /// nint for Reserved keeps the layout right on 32- and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct SpDevinfoData { public uint Size; public Guid ClassGuid; public uint DevInst; public nint Reserved; }

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode)]
    static extern nint SetupDiGetClassDevsW(ref Guid classGuid, string? enumerator, nint parent, uint flags);
    [DllImport("setupapi.dll")]
    static extern bool SetupDiEnumDeviceInfo(nint set, uint index, ref SpDevinfoData device);
    [DllImport("setupapi.dll")]
    static extern bool SetupDiGetDeviceRegistryPropertyW(nint set, ref SpDevinfoData device, uint property, out uint type, byte[] buffer, uint size, out uint required);
    [DllImport("setupapi.dll")]
    static extern bool SetupDiDestroyDeviceInfoList(nint set);
}

using NAudio.CoreAudioApi;

namespace Fenneza;

/// <summary>A microphone Windows offers: its WASAPI id, its name, and whether it is the default one.</summary>
public sealed record MicInput(string Id, string Name, bool IsDefault)
{
    public override string ToString() => Name;
}

/// <summary>The microphones that can be listened to now.</summary>
public static class Microphones
{
    /// <summary>Every active capture device, the default first. Empty when Windows will not say.</summary>
    public static List<MicInput> List()
    {
        try
        {
            using var hardware = new MMDeviceEnumerator();
            string? preferred = hardware.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia)
                ? hardware.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia).ID : null;
            return [.. hardware.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                .Select(device => new MicInput(device.ID, device.FriendlyName, device.ID == preferred))
                .OrderByDescending(input => input.IsDefault)];
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            return [];
        }
    }
}

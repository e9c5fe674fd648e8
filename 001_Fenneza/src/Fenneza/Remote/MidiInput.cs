using NAudio.Midi;

namespace Fenneza;

/// <summary>Every MIDI input on this PC, opened together (NAudio over the Windows MIDI API).
/// Each short message arrives packed as status | data1 &lt;&lt; 8 | data2 &lt;&lt; 16, the form
/// <see cref="Fenneza.Midi.MidiMessage.FromShort"/> reads, on the driver's thread.</summary>
public sealed class MidiInput : IDisposable
{
    readonly List<MidiIn> opened = [];

    /// <summary>How many MIDI inputs Windows lists now.</summary>
    public static int Attached => MidiIn.NumberOfDevices;

    /// <summary>The names of the inputs that opened; one that another program holds is left out.</summary>
    public IReadOnlyList<string> Devices { get; }

    public event Action<uint>? Received;

    public MidiInput()
    {
        var names = new List<string>();
        for (var i = 0; i < MidiIn.NumberOfDevices; i++)
        {
            try
            {
                var input = new MidiIn(i);
                input.MessageReceived += (_, e) => Received?.Invoke((uint)e.RawMessage);
                input.Start();
                opened.Add(input);
                names.Add(MidiIn.DeviceInfo(i).ProductName);
            }
            catch (NAudio.MmException error)
            {
                Diagnostics.AppLog.Note("midi", $"입력 {i}을 열지 못함 · {error.Message}");
            }
        }
        Devices = names;
    }

    public void Dispose()
    {
        foreach (var input in opened)
        {
            input.Stop();
            input.Dispose();
        }
        opened.Clear();
    }
}

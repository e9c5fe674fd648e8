using System.Text.Json.Serialization;
using Fenneza.Remote;

namespace Fenneza.Midi;

/// <summary>
/// 바인딩이 기다리는 MIDI 메시지의 종류·채널·번호. 채널은 0부터 센다.
/// </summary>
public sealed record MidiTrigger(MidiTrigger.Kinds Kind, int Channel, int Number)
{
    /// <summary>사람이 읽는 라벨. 채널은 1부터 (장비에 적힌 대로).</summary>
    [JsonIgnore]
    public string Label => Kind switch
    {
        Kinds.Note => $"노트 {NoteName(Number)} ({Number})",
        Kinds.Control => $"CC {Number}",
        _ => $"프로그램 {Number}"
    } + $" · 채널 {Channel + 1}";

    public static string NoteName(int number)
    {
        string[] names = ["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"];
        // Octave is number / 12 - 2, so note 60 gives "C3" and note 20 gives "G#-1".
        return names[number % 12] + (number / 12 - 2).ToString();
    }

    [JsonConverter(typeof(JsonStringEnumConverter<Kinds>))]
    public enum Kinds
    {
        /// <summary>노트 온(속도 &gt; 0).</summary>
        Note = 0,
        Control = 1,
        /// <summary>프로그램 변경.</summary>
        Program = 2,
    }
}

/// <summary>들어온 메시지 하나. 값은 0…127.</summary>
public sealed record MidiMessage(MidiTrigger Trigger, int Value)
{
    /// <summary>원시 3바이트에서 푼 메시지. 노트 오프(속도 0)와 64에 못 미치는 CC 값은 null이다.</summary>
    public static MidiMessage? From(int status, int data1, int data2)
    {
        // The low nibble is the 0-based channel (0…15). The data bytes are masked to 7 bits, so
        // values stay in 0…127.
        var channel = status & 0x0F;
        var number = data1 & 0x7F;
        var value = data2 & 0x7F;
        switch (status & 0xF0)
        {
            // A note-on with velocity 0 is a note-off, so it never triggers anything.
            case 0x90: return value > 0 ? new MidiMessage(new MidiTrigger(MidiTrigger.Kinds.Note, channel, number), value) : null;
            // CC values below 64 are dropped, so a button sending 127 on press and 0 on release
            // fires once.
            case 0xB0: return value >= 64 ? new MidiMessage(new MidiTrigger(MidiTrigger.Kinds.Control, channel, number), value) : null;
            // Program change has no value byte, so the value is fixed at 0. The program number is
            // the trigger number.
            case 0xC0: return new MidiMessage(new MidiTrigger(MidiTrigger.Kinds.Program, channel, number), 0);
            default: return null;
        }
    }

    /// <summary>한 정수에 담긴 메시지(상태·데이터1·데이터2를 낮은 바이트부터)에서 푼다.</summary>
    public static MidiMessage? FromShort(uint packed) =>
        From((int)(packed & 0xFF), (int)(packed >> 8 & 0xFF), (int)(packed >> 16 & 0xFF));
}

/// <summary>바인딩 하나. Id는 배우는 중인 바인딩을 구별하는 데 쓴다.</summary>
public sealed class MidiBinding
{
    public MidiTrigger? Trigger { get; set; }

    public string Id { get; set; } = Guid.NewGuid().ToString().ToUpperInvariant();

    /// <summary>
    /// 동작의 경로: "next", "prev", "black", "clear", "clear-all", "take", "translation",
    /// "part/&lt;역할&gt;", "macro/&lt;1…4&gt;". "slide/*"와 "item/*"는 들어온 메시지의 값을 번호로 쓴다.
    /// </summary>
    public string Action { get; set; } = "next";
}

/// <summary>MIDI 바인딩을 두고 들어온 메시지에서 동작을 고른다.</summary>
public sealed class MidiControl
{
    public MidiControl(List<MidiBinding> bindings)
    {
        // The caller's list is kept as is, so changes here also show in that list.
        Bindings = bindings;
    }

    /// <summary>고를 수 있는 동작과 보여 줄 이름.</summary>
    public static readonly IReadOnlyList<(string Path, string Label)> Actions =
    [
        ("next", "다음 / TAKE"),
        ("prev", "이전"),
        ("take", "TAKE (프리뷰/프로그램)"),
        ("black", "블랙 켜기·끄기"),
        ("clear", "자막 지우기·되돌리기"),
        ("clear-all", "전체 지우기"),
        ("translation", "영어(번역 줄) 켜기·끄기"),
        ("slide/*", "슬라이드 번호 = 세기"),
        ("item/*", "플레이리스트 항목 번호 = 세기"),
        ("part/chorus", "후렴"),
        ("part/verse1", "1절"), ("part/verse2", "2절"), ("part/verse3", "3절"),
        ("part/pre-chorus", "프리코러스"), ("part/bridge", "브릿지"),
        ("part/tag", "태그"), ("part/ending", "엔딩"), ("part/intro", "전주"),
        ("macro/1", "매크로 1"), ("macro/2", "매크로 2"), ("macro/3", "매크로 3"), ("macro/4", "매크로 4"),
    ];

    /// <summary>
    /// An unknown path gives a default tuple with a null Label, so the raw path is shown.
    /// </summary>
    public static string LabelOf(string path) =>
        Actions.FirstOrDefault(a => a.Path == path).Label ?? path;

    public List<MidiBinding> Bindings { get; }

    /// <summary>배우는 중인 바인딩의 Id.</summary>
    public string? Learning { get; set; }

    /// <summary>마지막으로 들어온 메시지 (진단).</summary>
    public MidiMessage? LastHeard { get; private set; }

    /// <summary>바인딩 목록이나 배우는 상태가 바뀔 때.</summary>
    public event Action? Changed;

    /// <summary>메시지가 들어올 때마다.</summary>
    public event Action? Heard;

    /// <summary>새 바인딩 — 빈 채로 배우기를 건다.</summary>
    public MidiBinding Add()
    {
        var binding = new MidiBinding();
        Bindings.Add(binding);
        Learning = binding.Id;
        Changed?.Invoke();
        return binding;
    }

    public void Remove(string id)
    {
        Bindings.RemoveAll(b => b.Id == id);
        if (Learning == id) Learning = null;
        Changed?.Invoke();
    }

    /// <summary>동작을 바꾼다 — 같은 바인딩을 고쳐 쓰므로 새로 배울 필요가 없다.</summary>
    public void SetAction(string id, string action)
    {
        var binding = Bindings.FirstOrDefault(b => b.Id == id);
        if (binding != null && binding.Action != action)
        {
            binding.Action = action;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// 기본 바인딩: 채널 1의 노트 20은 슬라이드 번호, 노트 19는 항목 번호로 배우기 없이 잇는다.
    /// 같은 트리거가 이미 있으면 더하지 않는다.
    /// </summary>
    public void AddProPresenterDefaults()
    {
        foreach (var (number, action) in new[] { (20, "slide/*"), (19, "item/*") })
        {
            var trigger = new MidiTrigger(MidiTrigger.Kinds.Note, 0, number);
            // Record equality compares Kind, Channel and Number, so an existing binding on the
            // same trigger keeps its action.
            if (Bindings.All(b => b.Trigger != trigger))
                Bindings.Add(new MidiBinding { Trigger = trigger, Action = action });
        }
        Changed?.Invoke();
    }

    /// <summary>들어온 메시지 하나를 처리한다. 옮길 동작을 돌려주고 그렇지 않으면 null.</summary>
    public ControlAction? Handle(MidiMessage message)
    {
        // LastHeard and Heard update even while learning.
        LastHeard = message;
        Heard?.Invoke();
        // 배우는 중이면 이 메시지를 배운다 (동작은 옮기지 않는다). 같은 트리거를 가진 다른 바인딩에서는 비운다.
        var id = Learning;
        if (id != null)
        {
            // If the learning Id matches no binding, the message falls through to normal dispatch.
            var learning = Bindings.FirstOrDefault(b => b.Id == id);
            if (learning != null)
            {
                // Other bindings are cleared before the learning binding is set, so each trigger
                // ends up on at most one binding. Reversing the order would null the new trigger
                // too.
                foreach (var other in Bindings.Where(b => b.Trigger == message.Trigger))
                    other.Trigger = null;
                learning.Trigger = message.Trigger;
                Learning = null;
                Changed?.Invoke();
                return null;
            }
        }
        var binding = Bindings.FirstOrDefault(b => b.Trigger == message.Trigger);
        if (binding == null) return null;
        return ActionFor(binding.Action, message.Value);
    }

    /// <summary>동작의 결정 — 값이 번호가 되는 두 동작만 건드리고 나머지는 바인딩의 경로를 그대로 쓴다.</summary>
    public static ControlAction? ActionFor(string path, int value) => path switch
    {
        "slide/*" => value > 0 ? ControlAction.Parse($"slide/{value}") : null,
        "item/*" => value > 0 ? ControlAction.Parse($"item/{value}") : null,
        _ => ControlAction.Parse(path)
    };
}

using System.Net;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Threading;
using Fenneza.Diagnostics;
using Fenneza.Engine;
using Fenneza.Media;
using Fenneza.Midi;
using Fenneza.Remote;

namespace Fenneza;

/// <summary>The phone remote, the URL actions and the MIDI pads: what starts them from the
/// settings, what they push, and the one runner every <see cref="ControlAction"/> goes through.</summary>
public partial class MainWindow
{
    bool midiLookHooked;

    /// <summary>Opens, moves or closes the control server as the settings say: the phone remote
    /// (<c>RemoteOn</c>, with its PIN) and the URL actions (<c>ControlOn</c>, with their key),
    /// both on <c>ControlPort</c>. Left as it is when nothing it was opened with has changed.</summary>
    void ApplyControl()
    {
        if (settings.RemoteOn && settings.RemotePin is null) { settings.RemotePin = RemoteAccess.NewPin(); settings.Save(); }
        if (settings.ControlOn && settings.ControlKey is null) { settings.ControlKey = ControlServer.NewKey(); settings.Save(); }
        var key = settings.ControlOn ? settings.ControlKey! : "";
        var pin = settings.RemoteOn ? settings.RemotePin! : "";
        var wanted = settings.RemoteOn || settings.ControlOn;
        if (wanted && control is not null && controlOpened == (settings.ControlPort, key, pin)) return;

        bonjour?.Dispose();
        bonjour = null;
        control?.Dispose();
        control = null;
        controlOpened = default;
        pushedState = pushedStage = null;
        if (!wanted) return;

        if (pushSoon.Interval == TimeSpan.Zero)
        {
            pushSoon.Interval = TimeSpan.FromMilliseconds(150);
            pushSoon.Tick += (_, _) => { pushSoon.Stop(); PushRemote(false); };
        }
        try
        {
            RemoteOptions? remote = null;
            if (settings.RemoteOn)
            {
                if (remoteAccess is null || remoteAccess.Pin != pin)
                {
                    remoteAccess?.Dispose();
                    var access = remoteAccess = new RemoteAccess(pin, settings.RemoteTokens);
                    access.TokensChanged += () => Dispatcher.BeginInvoke(() =>
                    {
                        settings.RemoteTokens = [.. access.Tokens];
                        settings.Save();
                    });
                }
                remote = new RemoteOptions(remoteAccess, this, RemotePage(), StagePage(), EditorPage());
            }
            var server = new ControlServer(IPAddress.Any, settings.ControlPort,
                settings.ControlOn ? key : null, settings.ControlOn ? RunControl : null, remote);
            server.Granted += (token, agent, name) => Dispatcher.BeginInvoke(() =>
            {
                settings.RemotePhoneNames[RemoteAccess.Fingerprint(token)] = RemoteAccess.DeviceName(agent, name);
                settings.Save();
            });
            server.Listening += _ => Dispatcher.BeginInvoke(() => PushRemote(true));
            control = server;
            controlOpened = (settings.ControlPort, key, pin);
            if (settings.RemoteOn) bonjour = Bonjour.Announce(server.Port);
        }
        catch (EngineException error)
        {
            AppLog.Note("remote", "서버를 열지 못함 · " + error.Message);
            Status.Text = "리모컨 서버를 열지 못했습니다 — " + error.Message;
        }
    }

    /// <summary>잊기 in the settings: the engine lets the phone's sign-in go now, and its list, written
    /// back on <see cref="RemoteAccess.TokensChanged"/>, no longer holds it.</summary>
    internal void ForgetPhone(string fingerprint) => remoteAccess?.RevokeKept(fingerprint);

    /// <summary>Sends the phones the desk's state and the stage page its feed: what changed since
    /// the last push, or everything when <paramref name="all"/> (a browser has just started listening).</summary>
    void PushRemote(bool all)
    {
        if (control is null || !settings.RemoteOn) return;
        var state = RemoteState();
        var text = state.ToJsonString();
        if (all || text != pushedState)
        {
            pushedState = text;
            control.Publish(ControlServer.StateChannel, state);
        }
        var stage = RemoteStage();
        text = stage.ToJsonString();
        if (all || text != pushedStage)
        {
            pushedStage = text;
            control.Publish(ControlServer.StageChannel, stage);
        }
    }

    /// <summary>A push shortly after, so a run of changes goes out once.</summary>
    void PushRemoteSoon()
    {
        if (control is null || pushSoon.IsEnabled) return;
        pushSoon.Start();
    }

    /// <summary>An action from the address bar, run on the window's thread.</summary>
    Task<JsonObject> RunControl(ControlAction action) => Dispatcher.InvokeAsync(() => RunAction(action)).Task;

    /// <summary>Runs one control action — from a URL or a MIDI pad — on the desk. A late "next" or
    /// "prev" is dropped: the words on screen are one place, and a step that arrives late skips it.</summary>
    JsonObject RunAction(ControlAction action)
    {
        if (live is null) return new JsonObject { ["ok"] = false, ["error"] = "준비 중입니다" };
        if (action.Late && action.Name is "next" or "prev") return new JsonObject { ["ok"] = false, ["error"] = "늦게 도착함" };
        var done = true;
        switch (action.Name)
        {
            case "next": done = live.Advance(); break;
            case "prev": done = live.Retreat(); break;
            case "take": done = live.Take(); break;
            case "black": live.ToggleBlack(); break;
            case "clear": live.ToggleClear(); break;
            case "clear-all": live.ClearAll(); break;
            case "translation": ToggleTranslation(); break;
            case "part": done = action.Part is { } part && live.JumpTo(part); break;
            case "macro":
                if (macros?.Macros.ElementAtOrDefault(action.Number - 1) is { } macro) RunMacro(macro);
                else done = false;
                break;
            case "slide":
                done = action.Number >= 1 && action.Number <= live.Order.Count && live.Send(action.Number - 1);
                break;
            case "item":
                if (action.Number >= 1 && action.Number <= PlaylistItems.Items.Count) ChooseRow(action.Number - 1);
                else done = false;
                break;
            default: done = false; break;
        }
        Send();
        return new JsonObject { ["ok"] = done, ["action"] = action.Name };
    }

    /// <summary>The pads' bindings, kept in the settings; the settings window learns and edits them here.</summary>
    MidiControl PadBindings()
    {
        if (midi is null || !ReferenceEquals(midi.Bindings, settings.MidiBindings))
        {
            midi = new MidiControl(settings.MidiBindings);
            midi.Changed += () => Dispatcher.BeginInvoke(() => settings.Save());
        }
        return midi;
    }

    /// <summary>Opens the MIDI inputs when the settings turn MIDI on, and closes them when off.
    /// While on, the inputs are looked at again every 20 seconds so a device plugged in later is heard.</summary>
    void ApplyMidi()
    {
        PadBindings();
        midiInput?.Dispose();
        midiInput = null;
        midiLook.Stop();
        if (!settings.MidiOn) return;
        if (!midiLookHooked)
        {
            midiLookHooked = true;
            midiLook.Tick += (_, _) => { if (MidiInput.Attached != (midiInput?.Devices.Count ?? 0)) ApplyMidi(); };
        }
        var input = new MidiInput();
        input.Received += packed =>
        {
            if (MidiMessage.FromShort(packed) is not { } message) return;
            Dispatcher.BeginInvoke(() =>
            {
                if (PadBindings().Handle(message) is { } action) RunAction(action);
            });
        };
        midiInput = input;
        midiLook.Start();
    }

    /// <summary>Downloads a catalogue item into the 배경 shelf, showing its progress on its cell.</summary>
    private async void FetchContent(ContentCatalog.Item item)
    {
        if (contentDownloading.ContainsKey(item.Id) || !CanReceiveContent) return;
        contentDownloading[item.Id] = 0;
        contentFailed.Remove(item.Id);
        DrawContent();
        var progress = new Progress<double>(amount =>
        {
            contentDownloading[item.Id] = amount;
            if (contentBars.TryGetValue(item.Id, out var bar)) bar.Value = amount;
        });
        try
        {
            var fetched = await ContentCatalog.Download(Web, ContentCatalog.Live, item,
                Path.Combine(Path.GetTempPath(), "Fenneza 콘텐츠"), progress);
            var folder = Path.Combine(AppPaths.Root, "배경");
            Directory.CreateDirectory(folder);
            File.Move(fetched, MediaStore.FreeName(fetched, folder));
            try { Directory.Delete(Path.GetDirectoryName(fetched)!, recursive: true); } catch (IOException) { }
            Status.Text = "받았습니다: " + item.Title;
        }
        catch (Exception failure) when (failure is HttpRequestException or TimeoutException or IOException
                                            or UnauthorizedAccessException or TaskCanceledException)
        {
            contentFailed.Add(item.Id);
            AppLog.Note("content", $"못 받음 · {item.Id} · {failure.Message}");
            Status.Text = "받지 못했습니다: " + item.Title;
        }
        finally
        {
            contentDownloading.Remove(item.Id);
            contentBars.Remove(item.Id);
        }
        if (shelf == "콘텐츠") DrawContent();
    }
}

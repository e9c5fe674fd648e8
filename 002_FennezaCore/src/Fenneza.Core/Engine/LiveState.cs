using System.Collections.Generic;
using Fenneza.Library;
using Fenneza.Live;

namespace Fenneza.Engine;

/// <summary>
/// Everything a projection has to show, as one immutable value.
/// </summary>
public sealed record LiveState(
	int? Live,
	string Words,
	int? Preview,
	bool PreviewBlank,
	bool PreviewMode,
	bool Cleared,
	bool Black,
	bool Locked,
	bool ShowsLogo,
	string Message,
	LiveSession.Layers Look,
	int LockRefusals,
	long Sends,
	long Jumps,
	long Takes,
	bool ShowsClock,
	double? CountdownTarget,
	double? CountdownPaused,
	string CountdownLabel,
	double? StopwatchStarted,
	double StopwatchBanked,
	string MessageStyle,
	int? Resend,
	bool AutoOn,
	double AutoSeconds,
	bool AutoLoops,
	double? AutoDue,
	int? AutoGo,
	bool AutoOff,
	MediaCue Background,
	MediaCue Clip,
	MediaCue Foreground,
	IReadOnlyList<MediaCue> Queue,
	MediaCue StagedBackground,
	MediaCue StagedMedia,
	StagedCountdownState StagedCountdown,
	IReadOnlyList<string> Props,
	bool CaptureBehind,
	TransportLevelState TransportLevel,
	bool CountdownService = false);

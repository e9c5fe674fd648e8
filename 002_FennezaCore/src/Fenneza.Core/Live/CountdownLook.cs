using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fenneza.Live;

/// The way the countdown on screen looks, and what it does when it reaches zero.
///
/// A countdown is a clock: it sits where it belongs, and when there is no time left something
/// may happen. What happens at zero is kept with the look, next to where the clock is placed.
public sealed record CountdownLook
{
	/// How long the clock shows zero before the action fires.
	public static readonly TimeSpan EndSeconds = TimeSpan.FromSeconds(10);

	// The corners, the edges, and the middle: nine places a clock can sit.
	private static readonly string[] Places =
	[
		"topLeft", "top", "topRight",
		"left", "center", "right",
		"bottomLeft", "bottom", "bottomRight",
	];

	// 0 meaning off, and then four choices up to five minutes.
	public static readonly int[] WarnChoices = [ 0, 30, 60, 120, 300 ];

	/// Where it sits: a place on the screen, not a pixel.
	public string Corner { get; init; } = "center";
	/// 0.04 to 0.35, of the viewport height.
	public double Size { get; init; } = 0.12;
	/// RGBA, 0..1.
	public double[] Color { get; init; } = [ 1, 1, 1, 1 ];
	/// Where the label goes: "inline", "above" or "below".
	public string LabelPlace { get; init; } = "inline";
	/// What it reads at zero; blank writes no end text.
	public string EndText { get; init; } = "";
	/// Below this many seconds the colour switches. 0 means never warn.
	public int WarnSeconds { get; init; } = 60;
	public double[] WarnColor { get; init; } = [ 1, 0.55, 0.2, 1 ];
	/// Who sees it: "stage", "audience" or "both".
	public string Screens { get; init; } = "both";
	/// "none" is the default: zero does nothing else.
	public string ZeroAction { get; init; } = "none";
	/// <summary>
	/// Sane checks only ZeroAction; these fields pass through as they were read.
	/// </summary>
	public string? ZeroPath { get; init; }
	public string? ZeroSlideId { get; init; }
	public int ZeroNumber { get; init; }
	public string? ZeroTitle { get; init; } // recorded for display; ZeroSlideId is what fires
	public string? ZeroMacroId { get; init; }
	public string? ZeroMacroName { get; init; }

	/// Take this one over: into a corner, small, out of anyone's way; the label goes inline.
	public static CountdownLook InCorner(CountdownLook look)
		=> look with { Corner = "topRight", Size = 0.08, LabelPlace = "inline" };

	/// Put it back: middle, large, the label above, because the clock is now the feature. Pure.
	public static CountdownLook Big(CountdownLook look)
		=> look with { Corner = "center", Size = 0.28, LabelPlace = "above" };

	/// Whether the look makes the clock the whole slide, which is what the inspector shows.
	public bool IsBig => Corner == "center" && Size >= 0.2;

	/// What the inspector shows: the zero action, with the slide's title and number or the macro's name.
	public string ZeroLabel => ZeroAction switch
	{
		"slide" => $"{ZeroTitle} {ZeroNumber}번 슬라이드 띄우기",
		"macro" => "매크로 '" + ZeroMacroName + "' 실행",
		_ => "없음",
	};

	/// Repair a hand-edited project file, clamping rather than failing: the file still opens and the
	/// clock still shows, which is worth more than the bad value.
	public static CountdownLook Sane(CountdownLook? look)
	{
		// A null look becomes all defaults.
		var d = new CountdownLook();
		if (look is null) return d;
		// Fields not listed here keep their values as read, the Zero* fields included. A Size of
		// 0.5 becomes 0.35 and NaN becomes 0.12; a WarnSeconds of 7200 becomes 3600, and -5
		// becomes 0.
		return look with
		{
			Corner = Places.Contains(look.Corner) ? look.Corner : d.Corner,
			Size = double.IsFinite(look.Size) ? Math.Clamp(look.Size, 0.04, 0.35) : d.Size,
			Color = SaneColor(look.Color, d.Color),
			WarnColor = SaneColor(look.WarnColor, d.WarnColor),
			LabelPlace = look.LabelPlace is "inline" or "above" or "below" ? look.LabelPlace : d.LabelPlace,
			EndText = look.EndText ?? "",
			WarnSeconds = Math.Clamp(look.WarnSeconds, 0, 3600), // an hour is past any session
			Screens = look.Screens is "both" or "audience" or "stage" ? look.Screens : d.Screens,
			ZeroAction = look.ZeroAction is "none" or "slide" or "macro" ? look.ZeroAction : "none",
		};
	}

	/// What the countdown theme writes into its clock. One place, so the look decides the fields.
	public JsonObject Apply(JsonObject clock, bool audience)
	{
		var t = EndText.Trim();
		clock["countdownCorner"] = Corner;
		clock["scale"] = Size;
		clock["color"] = new JsonArray([.. Color.Select(v => (JsonNode)v)]);
		clock["labelPlace"] = LabelPlace;
		// End text forces "hold" so the words stay up at zero. A blank or all-space EndText writes
		// neither field and leaves the clock's own zero setting.
		if (t.Length > 0) { clock["endText"] = t; clock["zero"] = "hold"; }
		// With WarnSeconds at 0 neither warn field is written.
		if (WarnSeconds > 0)
		{
			clock["warnBelow"] = (double)WarnSeconds;
			clock["warnColor"] = new JsonArray([.. WarnColor.Select(v => (JsonNode)v)]);
		}
		// whether this screen shows the countdown
		clock["countdownHere"] = audience ? Screens != "stage" : Screens != "audience";
		// The same object comes back, written in place.
		return clock;
	}

	// Colours: anything that is not four finite numbers falls back, not refuses.
	internal static double[] SaneColor(double[]? c, double[] fallback)
		=> c is { Length: 4 } && c.All(double.IsFinite) ? [.. c.Select(v => Math.Clamp(v, 0, 1))] : fallback;
}

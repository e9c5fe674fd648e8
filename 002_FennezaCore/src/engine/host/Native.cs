using System;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Fenneza.Engine;

/// <summary>
/// The unmanaged engine, declared once. C functions are named symbols, so a
/// mismatch is an `EntryPointNotFoundException` at the call that needs it.
/// </summary>
internal static partial class Native
{
    private const string Library = "fenneza_engine";

    /// <summary>The border version the host was built against.</summary>
    public const uint AbiVersion = 1;

    public const int Ok = 0;
    public const int BadArgument = 1;
    public const int BadJson = 2;
    public const int Failed = 3;
    public const int Internal = 4;

    [LibraryImport(Library, EntryPoint = "fenneza_abi_version")]
    public static partial uint Version();

    [LibraryImport(Library, EntryPoint = "fenneza_string_free")]
    private static partial void StringFree(nint text);

    [LibraryImport(Library, EntryPoint = "fenneza_last_error")]
    private static partial nint LastErrorText();

    // ---------------------------------------------------------------- engine

    [LibraryImport(Library, EntryPoint = "fenneza_engine_free")]
    public static partial void EngineFree(nint engine);

    /// <summary>Draws into a caller-owned surface.</summary>
    [LibraryImport(Library, EntryPoint = "fenneza_engine_render")]
    public static unsafe partial int Render(nint engine, uint width, uint height, byte* bgra, nuint stride);

    /// <summary>Draws the frame due <c>aheadMicros</c> ahead.</summary>
    [LibraryImport(Library, EntryPoint = "fenneza_engine_render_ahead")]
    public static unsafe partial int RenderAhead(nint engine, uint width, uint height, byte* bgra, nuint stride, ulong aheadMicros);

    [LibraryImport(Library, EntryPoint = "fenneza_engine_animating")]
    public static partial int Animating(nint engine);

    [LibraryImport(Library, EntryPoint = "fenneza_engine_needs_render")]
    public static partial int NeedsRender(nint engine);

    /// <summary>An identity for what the monitor shows.</summary>
    [LibraryImport(Library, EntryPoint = "fenneza_engine_picture_key")]
    public static partial ulong PictureKey(nint engine);

    /// <summary>Hands the stage the monitor's real size so it draws what it will show.</summary>
    [LibraryImport(Library, EntryPoint = "fenneza_engine_screen_size")]
    public static partial int ScreenSize(nint engine, uint width, uint height);

    [LibraryImport(Library, EntryPoint = "fenneza_engine_stream_stop")]
    public static partial int StreamStop(nint engine);

    [LibraryImport(Library, EntryPoint = "fenneza_engine_stream_sound")]
    public static partial int StreamSound(nint engine, nint music);

    [LibraryImport(Library, EntryPoint = "fenneza_engine_ndi_stop")]
    public static partial int NdiStop(nint engine);

    /// <summary>Draws the queued presentation (ongoing, else looping), else the stage.</summary>
    [LibraryImport(Library, EntryPoint = "fenneza_engine_render_broadcast")]
    public static unsafe partial int RenderBroadcast(nint engine, uint width, uint height, byte* bgra, nuint stride);

    [LibraryImport(Library, EntryPoint = "fenneza_engine_broadcast_animating")]
    public static partial int BroadcastAnimating(nint engine);

    [LibraryImport(Library, EntryPoint = "fenneza_engine_render_stage")]
    public static unsafe partial int RenderStage(nint engine, uint width, uint height, float points, byte* bgra, nuint stride);

    [LibraryImport(Library, EntryPoint = "fenneza_engine_status")]
    public static partial nint Status(nint engine);

    /// <summary>
    /// A camera frame every beat against the stage's clock, or null when
    /// the stage is not on a camera.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "fenneza_engine_stage_feed")]
    public static partial nint StageFeed(nint engine);

    // ----------------------------------------------------------------- music

    [LibraryImport(Library, EntryPoint = "fenneza_music_free")]
    public static partial void MusicFree(nint music);

    /// <summary>Sound playing across connections, null when nothing is.</summary>
    [LibraryImport(Library, EntryPoint = "fenneza_music_status")]
    public static partial nint MusicStatus(nint music);

    /// <summary>
    /// The meters the surface reported through the most recent drawing.
    /// Returns the count the engine keeps room for, so a small buffer is
    /// fillable and then said to be short.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "fenneza_sound_meters")]
    public static unsafe partial int SoundMeters(float* levels, nuint count);

    [LibraryImport(Library, EntryPoint = "fenneza_displays")]
    public static partial nint Displays();

    [LibraryImport(Library, EntryPoint = "fenneza_sound_outputs")]
    public static partial nint SoundOutputs();

    [LibraryImport(Library, EntryPoint = "fenneza_sound_inputs")]
    public static partial nint SoundInputs();

    // -------------------------------------------------------------- playlist

    [LibraryImport(Library, EntryPoint = "fenneza_playlist_new")]
    public static partial nint PlaylistNew();

    [LibraryImport(Library, EntryPoint = "fenneza_playlist_free")]
    public static partial void PlaylistFree(nint playlists);

    // ---------------------------------------------------------------- remote

    [LibraryImport(Library, EntryPoint = "fenneza_remote_access_free")]
    public static partial void RemoteAccessFree(nint access);

    [LibraryImport(Library, EntryPoint = "fenneza_remote_server_port")]
    public static partial int RemoteServerPort(nint server);

    [LibraryImport(Library, EntryPoint = "fenneza_remote_server_stop")]
    public static partial void RemoteServerStop(nint server);

    // --------------------------------------------------------- recognition

    [LibraryImport(Library, EntryPoint = "fenneza_speech_models")]
    public static partial nint SpeechModelList();

    // -------------------------------------------------------------- caption

    [LibraryImport(Library, EntryPoint = "fenneza_caption_free")]
    public static partial void CaptionFree(nint caption);

    [LibraryImport(Library, EntryPoint = "fenneza_caption_tick")]
    public static partial nint CaptionTick(nint caption, double now);

    [LibraryImport(Library, EntryPoint = "fenneza_caption_reset")]
    public static partial int CaptionReset(nint caption);

    [LibraryImport(Library, EntryPoint = "fenneza_live_new")]
    public static partial nint LiveNew();

    [LibraryImport(Library, EntryPoint = "fenneza_live_free")]
    public static partial void LiveFree(nint live);

    // --------------------------------------------------------------- stage

    [LibraryImport(Library, EntryPoint = "fenneza_stage_layouts")]
    public static partial nint StageLayouts();

    // -------------------------------------------------------------- library

    [LibraryImport(Library, EntryPoint = "fenneza_library_free")]
    public static partial void LibraryFree(nint library);

    /// <summary>Counts the catalogue afresh.</summary>
    [LibraryImport(Library, EntryPoint = "fenneza_library_refresh")]
    public static partial nint LibraryRefresh(nint library);

    [LibraryImport(Library, EntryPoint = "fenneza_library_status")]
    public static partial nint LibraryStatus(nint library);

    /// <summary>The look-set names known for slides in this library.</summary>
    [LibraryImport(Library, EntryPoint = "fenneza_library_templates")]
    public static partial nint LibraryTemplates(nint library);

    /// <summary>The catalogue's library-wide font favourites and folder.</summary>
    [LibraryImport(Library, EntryPoint = "fenneza_library_fonts")]
    public static partial nint LibraryFonts(nint library);

    // ------------------------------------------------------------------ bible

    [LibraryImport(Library, EntryPoint = "fenneza_bible_free")]
    public static partial void BibleFree(nint bible);

    [LibraryImport(Library, EntryPoint = "fenneza_bible_books")]
    public static partial nint BibleBooks(nint bible);

    [LibraryImport(Library, EntryPoint = "fenneza_store_free")]
    public static partial void StoreFree(nint store);

    [LibraryImport(Library, EntryPoint = "fenneza_store_load")]
    public static partial nint StoreLoad(nint store);

    /// <summary>Zero for done, negative when it could not be written out.</summary>
    [LibraryImport(Library, EntryPoint = "fenneza_store_start_over")]
    public static partial int StoreStartOver(nint store);

    /// <summary>Lays the text out and says how it fits.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_layout(byte* __request_native);

    /// <summary>A new engine, or null with the error set. Configure it before the first frame.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_engine_new(byte* __config_native);

    /// <summary>What the engine should show.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern int fenneza_engine_set_scene(nint __engine_native, byte* __scene_native);

    /// <summary>A frame of the described scene, drawn somewhere other than the monitor.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern int fenneza_engine_render_still(nint __engine_native, byte* __scene_native, uint __width_native, uint __height_native, byte* __bgra_native, nuint __stride_native);

    /// <summary>One frame of a file's first video track, for the controller's previews.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern int fenneza_video_still(byte* __path_native, double __at_native, uint __width_native, uint __height_native, int __fill_native, byte* __bgra_native, nuint __stride_native);

    /// <summary>Starts the picture going out, monitor or music, each where it currently plays.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern int fenneza_engine_stream_start(nint __engine_native, nint __music_native, byte* __settings_native);

    /// <summary>The meters of the picture going out.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern int fenneza_engine_stream_level(nint __engine_native, byte* __request_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern int fenneza_engine_ndi_start(nint __engine_native, byte* __settings_native);

    /// <summary>What the display shows when nothing is ongoing (the clock).</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern int fenneza_engine_set_stage(nint __engine_native, byte* __scene_native);

    /// <summary>Plays for the whole app, outliving any one connection. Free it only when nothing will play again.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_music_new(byte* __config_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern int fenneza_music_send(nint __music_native, byte* __command_native);

    /// <summary>Levels, routing and latency. Restart playback afterwards when the latency changed.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern int fenneza_engine_sound(nint __engine_native, byte* __sound_native);

    /// <summary>Seconds. Zero when the duration is not worth trusting.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern double fenneza_media_duration(byte* __path_native);

    /// <summary>Put one frame on a source id.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern int fenneza_frames_push(byte* __id_native, uint __width_native, uint __height_native, byte* __bgra_native, nuint __stride_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern int fenneza_frames_close(byte* __id_native);

    /// <summary>Set or clear hold mode (freeze on last frame instead of going invalid when the queue empties).</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern int fenneza_frames_hold(byte* __id_native, int __held_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern int fenneza_capture_start(byte* __id_native, int __kind_native, long __handle_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern int fenneza_capture_stop(byte* __id_native);

    /// <summary>The capture delivering to id, else null.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_capture_status(byte* __id_native);

    /// <summary>Run one remote-control command (raw UTF‑8 JSON) through the hub.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_playlist_send(nint __playlists_native, byte* __command_native);

    /// <summary>Both engines behind one door. Free with fenneza_remote_access_free, after the server.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_remote_access_new(byte* __config_native);

    /// <summary>The reply to one request, as remote-control JSON.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_remote_access_send(nint __access_native, byte* __command_native);

    /// <summary>Start serving. Null when it cannot - the error names why.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_remote_server_start(byte* __config_native, nint __access_native, delegate* unmanaged[Cdecl]<nint, byte*, byte*, nint, void> __call_native, nint __user_native);

    /// <summary>True on the first call after fresh listeners joined the named channel since the last flush.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern int fenneza_remote_server_has_listeners(nint __server_native, byte* __channel_native);

    /// <summary>Fan out one channel frame so it reaches live browses. Ignored when nothing listened.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern int fenneza_remote_server_publish(nint __server_native, byte* __channel_native, byte* __json_native);

    /// <summary>Deliver the answer; safe from any thread.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern void fenneza_remote_reply(nint __reply_native, int __status_native, byte* __json_native);

    /// <summary>Deliver the live picture jpeg for a channel poll.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern void fenneza_remote_reply_picture(nint __reply_native, byte* __jpeg_native, nuint __length_native, byte* __revision_native);

    /// <summary>The verdict for one server and model.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_speech_verify(byte* __request_native);

    /// <summary>What was just looked up, ready to put on a display. Null for an empty text.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_bible_spoken(byte* __text_native);

    /// <summary>Free it with fenneza_caption_free.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_caption_new(byte* __config_native);

    /// <summary>What is on screen now, or null when a hypothesis arrived out of turn.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_caption_receive(nint __caption_native, byte* __text_native, int __isFinal_native, double __now_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern int fenneza_caption_configure(nint __caption_native, byte* __config_native);

    /// <summary>One entry per paragraph.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_caption_wrap(byte* __request_native);

    /// <summary>What a two-catalogue backup would change, before it does. Empty when the argument could not be decoded.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_backup_diff(byte* __request_native);

    /// <summary>The catalogues that hold slides, each with its count.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_backup_record(byte* __request_native);

    /// <summary>Empty when the set is not readable.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_backup_restore_plan(byte* __request_native);

    /// <summary>Why the device may not do what it asked.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_remote_check(byte* __question_native);

    /// <summary>Run one command.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_live_send(nint __live_native, byte* __command_native);

    /// <summary>Describes the slide so the controller can draw its thumbnails offscreen.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_live_scene(nint __live_native, byte* __request_native);

    /// <summary>QR code module matrix.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_qr(byte* __text_native);

    /// <summary>Hits for a query, best first. Offsets are UTF‑16 units, as the text components count.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_text_matches(byte* __request_native);

    /// <summary>Whether a video draws upright as recorded. Not checkable for every container.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern int fenneza_media_upright(byte* __path_native);

    /// <summary>The measured tempo of a file on disk.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_music_analyse(byte* __path_native);

    /// <summary>Start sending a clip of the current screen.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern int fenneza_engine_clip(nint __engine_native, byte* __command_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_open(byte* __config_native);

    /// <summary>Every song whose title or author contains the query, ignoring case.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_songs(nint __library_native, byte* __query_native);

    /// <summary>One song with its sections and copyrights. Blank when the path is unknown.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_song(nint __library_native, byte* __path_native);

    /// <summary>One slide's text.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_scene(nint __library_native, byte* __path_native, uint __slide_native);

    /// <summary>Previews one slide's words with an edit applied, touching nothing saved. Empty when the slide is unknown.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_set_lyric(nint __library_native, byte* __edit_native);

    /// <summary>Makes the look-set default for the library's slides, laid out now and for every slide already made. Persisted.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_set_template(nint __library_native, byte* __choice_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_bake_slides(nint __library_native, byte* __request_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_set_category(nint __library_native, byte* __request_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_set_song_background(nint __library_native, byte* __request_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_set_media_root(nint __library_native, byte* __request_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_new_song(nint __library_native, byte* __song_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_new_deck(nint __library_native, byte* __deck_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_slide_elements(nint __library_native, byte* __request_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_edit_slide(nint __library_native, byte* __request_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_restore_slide(nint __library_native, byte* __request_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_font_folder(nint __library_native, byte* __change_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_styled_face(nint __library_native, byte* __asked_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_import_presentation(nint __library_native, byte* __import_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_duplicates(nint __library_native, byte* __request_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_rename(nint __library_native, byte* __rename_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_forget(nint __library_native, byte* __path_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_license_check(byte* __request_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_license_read(byte* __text_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_license_covers(byte* __request_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_license_machine(byte* __hardware_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern int fenneza_update_verify(byte* __path_native, byte* __signature_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_lyric_text(byte* __path_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_rtf_text(byte* __path_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_set_default_template(nint __library_native, byte* __choice_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_split_slide(nint __library_native, byte* __request_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_join_slides(nint __library_native, byte* __request_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_reline(nint __library_native, byte* __request_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_arrange(nint __library_native, byte* __request_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_set_slide_texts(nint __library_native, byte* __request_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_set_copyright(nint __library_native, byte* __request_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern int fenneza_picture_prepare(byte* __path_native, int __width_native, int __height_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern int fenneza_clip_preroll(byte* __path_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_translation_sources(nint __library_native, byte* __request_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_set_slide(nint __library_native, byte* __request_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_set_timeline(nint __library_native, byte* __request_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_set_transition(nint __library_native, byte* __request_native);

    /// <summary>One song's text, offered for editing.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_song_text(nint __library_native, byte* __path_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_set_song_text(nint __library_native, byte* __request_native);

    /// <summary>One look-set's saved override, if any - absence is the answer, not an error.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_template(nint __library_native, byte* __id_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_broadcast_template(nint __library_native, byte* __id_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_save_template(nint __library_native, byte* __template_native);

    /// <summary>Delete a look-set (built-ins refuse) and persist.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_delete_template(nint __library_native, byte* __id_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_library_template_preview(nint __library_native, byte* __request_native);

    /// <summary>Open a Bible from a path. Null, with the reason, when it cannot be read.</summary>
    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_bible_open(byte* __path_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_bible_lookup(nint __bible_native, byte* __reference_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_bible_search(nint __bible_native, byte* __request_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_bible_song(nint __bible_native, nint __library_native, byte* __request_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_bible_preview(nint __bible_native, nint __library_native, byte* __request_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern nint fenneza_store_open(byte* __path_native, byte* __kind_native);

    [DllImport("fenneza_engine")]
    internal static unsafe extern int fenneza_store_save(nint __store_native, byte* __items_native);
}

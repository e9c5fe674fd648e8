/*
 * Gives the engine's exports a managed face. Each wrapper turns its string arguments into
 * zero-terminated UTF-8 byte arrays through Utf8, pins them with fixed for the length of one
 * native call, and passes handles, numbers and pixel pointers through unchanged. Most wrappers
 * return the engine's raw result: a status integer, a handle to an engine object, or a pointer to
 * a string the engine allocated. Such a string pointer is released by passing it once to Take,
 * which copies the text and frees the native copy. LastError reads the engine's error text the
 * same way, and only CaptureStatus and RtfText do the copying themselves.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Fenneza.Engine;

internal static partial class Native
{
    /// <summary>
    /// Combines the private pinning helper with Take, so the caller gets managed text and the
    /// engine's string is already freed; a null pointer from the engine comes back as null.
    /// </summary>
    public static string CaptureStatus(string id) => Take(CaptureStatusText(id));
    /// <summary>
    /// Same pattern as CaptureStatus, for the text the engine extracts from the file at path; a
    /// null pointer arrives as null.
    /// </summary>
    public static string RtfText(string path) => Take(RtfTextOf(path));

    /// <summary>Copies and frees one of the engine's own strings.</summary>
    public static string? Take(nint text)
    {
        // A null pointer means the engine had nothing to give, so nothing is copied and StringFree
        // is reached only for a real pointer.
        if (text == nint.Zero) return null;
        // The finally frees the native buffer even if the copy throws, and after that the pointer
        // no longer refers to live memory, so each pointer goes through Take exactly once and is
        // never read again.
        try { return Marshal.PtrToStringUTF8(text); }
        finally { StringFree(text); }
    }

    /// <summary>
    /// Fetches the engine's error text, for example after EngineNew returns a zero handle as its
    /// import's summary describes; null when the engine hands back no text.
    /// </summary>
    public static string? LastError() => Take(LastErrorText());

    /// <summary>A string as the engine reads it: UTF-8 with a closing zero; null stays null.</summary>
    private static byte[]? Utf8(string? text) => text is null ? null : System.Text.Encoding.UTF8.GetBytes(text + "\0");

    /// <summary>
    /// Utf8 appends a zero character before encoding, so "abc" becomes the four bytes 61 62 63 00;
    /// fixed pins that array only until the statement ends, so the engine may use the pointer
    /// during this call and not after it. The result is left for CaptureStatus to release.
    /// </summary>
    private static unsafe nint CaptureStatusText(string id) { fixed (byte* a = Utf8(id)) return fenneza_capture_status(a); }
    /// <summary>
    /// Pins the path the same way and returns the engine's string pointer untouched for RtfText to
    /// copy and free.
    /// </summary>
    private static unsafe nint RtfTextOf(string path) { fixed (byte* a = Utf8(path)) return fenneza_rtf_text(a); }

    // ---------------------------------------------------------------- engine

    public static unsafe nint EngineNew(string config) { fixed (byte* a = Utf8(config)) return fenneza_engine_new(a); }
    /// <summary>
    /// The scene travels as one zero-terminated UTF-8 string, and the int result is returned
    /// unchanged for the caller to interpret.
    /// </summary>
    public static unsafe int SetScene(nint engine, string scene) { fixed (byte* a = Utf8(scene)) return fenneza_engine_set_scene(engine, a); }
    /// <summary>
    /// Same shape as SetScene, aimed at the stage entry; the byte array is built anew on every
    /// call, so each call costs one allocation and one full UTF-8 encode of the scene.
    /// </summary>
    public static unsafe int SetStage(nint engine, string scene) { fixed (byte* a = Utf8(scene)) return fenneza_engine_set_stage(engine, a); }
    /// <summary>
    /// Takes no handle; the returned pointer is an engine string to release through Take.
    /// </summary>
    public static unsafe nint Layout(string request) { fixed (byte* a = Utf8(request)) return fenneza_layout(a); }
    /// <summary>
    /// Only the scene text is pinned here; bgra is the caller's pointer, passed on as given, so the
    /// caller keeps that memory pinned and alive through the call.
    /// </summary>
    public static unsafe int RenderStill(nint engine, string scene, uint width, uint height, byte* bgra, nuint stride) { fixed (byte* a = Utf8(scene)) return fenneza_engine_render_still(engine, a, width, height, bgra, stride); }
    /// <summary>
    /// Only the path is converted; at, the size, the fill flag and the caller's pixel pointer go
    /// straight through.
    /// </summary>
    public static unsafe int VideoStill(string path, double at, uint width, uint height, int fill, byte* bgra, nuint stride) { fixed (byte* a = Utf8(path)) return fenneza_video_still(a, at, width, height, fill, bgra, stride); }
    /// <summary>
    /// engine and music are handles passed unchanged; settings is the only converted argument.
    /// </summary>
    public static unsafe int StreamStart(nint engine, nint music, string settings) { fixed (byte* a = Utf8(settings)) return fenneza_engine_stream_start(engine, music, a); }
    public static unsafe int StreamLevel(nint engine, string request) { fixed (byte* a = Utf8(request)) return fenneza_engine_stream_level(engine, a); }
    /// <summary>
    /// settings may be null: Utf8 then yields null, and fixed over a null array gives a null
    /// pointer, so the engine receives a null pointer rather than an empty string.
    /// </summary>
    public static unsafe int NdiStart(nint engine, string? settings) { fixed (byte* a = Utf8(settings)) return fenneza_engine_ndi_start(engine, a); }
    /// <summary>
    /// Same null pass-through as NdiStart, for the sound description.
    /// </summary>
    public static unsafe int EngineSound(nint engine, string? sound) { fixed (byte* a = Utf8(sound)) return fenneza_engine_sound(engine, a); }
    public static unsafe int EngineClip(nint engine, string command) { fixed (byte* a = Utf8(command)) return fenneza_engine_clip(engine, a); }
    public static unsafe int PicturePrepare(string path, int width, int height) { fixed (byte* a = Utf8(path)) return fenneza_picture_prepare(a, width, height); }
    public static unsafe int ClipPreroll(string path) { fixed (byte* a = Utf8(path)) return fenneza_clip_preroll(a); }
    /// <summary>
    /// The engine's double is returned directly; by the import's summary zero means the duration is
    /// not worth trusting, so zero is not a real length.
    /// </summary>
    public static unsafe double MediaDuration(string path) { fixed (byte* a = Utf8(path)) return fenneza_media_duration(a); }
    /// <summary>
    /// The int comes back raw; no mapping to bool happens here.
    /// </summary>
    public static unsafe int MediaUpright(string path) { fixed (byte* a = Utf8(path)) return fenneza_media_upright(a); }

    // ---------------------------------------------------------------- frames

    public static unsafe int FramesPush(string id, uint width, uint height, byte* bgra, nuint stride) { fixed (byte* a = Utf8(id)) return fenneza_frames_push(a, width, height, bgra, stride); }
    public static unsafe int FramesClose(string id) { fixed (byte* a = Utf8(id)) return fenneza_frames_close(a); }
    /// <summary>
    /// held is handed over as an int, which the import's summary treats as set or clear.
    /// </summary>
    public static unsafe int FramesHold(string id, int held) { fixed (byte* a = Utf8(id)) return fenneza_frames_hold(a, held); }
    /// <summary>
    /// kind and handle go through unchanged; only id is converted.
    /// </summary>
    public static unsafe int CaptureStart(string id, int kind, long handle) { fixed (byte* a = Utf8(id)) return fenneza_capture_start(a, kind, handle); }
    public static unsafe int CaptureStop(string id) { fixed (byte* a = Utf8(id)) return fenneza_capture_stop(a); }

    // ----------------------------------------------------------------- music

    public static unsafe nint MusicNew(string? config) { fixed (byte* a = Utf8(config)) return fenneza_music_new(a); }
    /// <summary>
    /// Unlike MusicNew, whose config may be null, this command is a non-nullable string and always
    /// reaches the engine as a real pointer.
    /// </summary>
    public static unsafe int MusicSend(nint music, string command) { fixed (byte* a = Utf8(command)) return fenneza_music_send(music, a); }
    /// <summary>
    /// Returns an engine string pointer, to be released through Take.
    /// </summary>
    public static unsafe nint MusicAnalyse(string path) { fixed (byte* a = Utf8(path)) return fenneza_music_analyse(a); }

    // ------------------------------------------------------- live, playlist

    public static unsafe nint LiveSend(nint live, string command) { fixed (byte* a = Utf8(command)) return fenneza_live_send(live, a); }
    public static unsafe nint LiveScene(nint live, string request) { fixed (byte* a = Utf8(request)) return fenneza_live_scene(live, a); }
    public static unsafe nint PlaylistSend(nint playlists, string command) { fixed (byte* a = Utf8(command)) return fenneza_playlist_send(playlists, a); }
    /// <summary>
    /// Two nested fixed statements keep both arrays pinned together for the one call, and both are
    /// released when the statement ends.
    /// </summary>
    public static unsafe nint StoreOpen(string path, string kind) { fixed (byte* a = Utf8(path)) fixed (byte* b = Utf8(kind)) return fenneza_store_open(a, b); }
    /// <summary>
    /// The items text is pinned for the call and the int result is returned raw.
    /// </summary>
    public static unsafe int StoreSave(nint store, string items) { fixed (byte* a = Utf8(items)) return fenneza_store_save(store, a); }

    // ---------------------------------------------------------------- remote

    public static unsafe nint RemoteAccessNew(string config) { fixed (byte* a = Utf8(config)) return fenneza_remote_access_new(a); }
    /// <summary>
    /// Returns the reply string pointer; Take releases it.
    /// </summary>
    public static unsafe nint RemoteAccessSend(nint access, string command) { fixed (byte* a = Utf8(command)) return fenneza_remote_access_send(access, a); }
    public static unsafe nint RemoteCheck(string question) { fixed (byte* a = Utf8(question)) return fenneza_remote_check(a); }
    public static unsafe nint BackupDiff(string request) { fixed (byte* a = Utf8(request)) return fenneza_backup_diff(a); }
    public static unsafe nint BackupRecord(string request) { fixed (byte* a = Utf8(request)) return fenneza_backup_record(a); }
    public static unsafe nint BackupRestorePlan(string request) { fixed (byte* a = Utf8(request)) return fenneza_backup_restore_plan(a); }
    /// <summary>
    /// Only config is converted; call is a raw unmanaged function pointer with the Cdecl
    /// convention, and user is an opaque value, both passed through unchanged.
    /// </summary>
    public static unsafe nint RemoteServerStart(string config, nint access, delegate* unmanaged[Cdecl]<nint, byte*, byte*, nint, void> call, nint user) { fixed (byte* a = Utf8(config)) return fenneza_remote_server_start(a, access, call, user); }
    /// <summary>
    /// The channel name is encoded afresh on every call, so a name built the same way each time is
    /// all the engine sees.
    /// </summary>
    public static unsafe int RemoteServerHasListeners(nint server, string channel) { fixed (byte* a = Utf8(channel)) return fenneza_remote_server_has_listeners(server, a); }
    /// <summary>
    /// Channel and payload are pinned together by nested fixed statements for the single publish
    /// call.
    /// </summary>
    public static unsafe int RemoteServerPublish(nint server, string channel, string json) { fixed (byte* a = Utf8(channel)) fixed (byte* b = Utf8(json)) return fenneza_remote_server_publish(server, a, b); }
    /// <summary>
    /// status and json go straight through; the wrapper keeps no state of its own.
    /// </summary>
    public static unsafe void RemoteReply(nint reply, int status, string json) { fixed (byte* a = Utf8(json)) fenneza_remote_reply(reply, status, a); }
    /// <summary>
    /// jpeg and length are the caller's buffer and byte count, not pinned here; only revision is
    /// converted.
    /// </summary>
    public static unsafe void RemoteReplyPicture(nint reply, byte* jpeg, nuint length, string revision) { fixed (byte* a = Utf8(revision)) fenneza_remote_reply_picture(reply, jpeg, length, a); }

    // ------------------------------------------------------- text, licence

    public static unsafe nint Qr(string text) { fixed (byte* a = Utf8(text)) return fenneza_qr(a); }
    /// <summary>
    /// Returns an engine string pointer for Take; the request is passed as written.
    /// </summary>
    public static unsafe nint TextMatches(string request) { fixed (byte* a = Utf8(request)) return fenneza_text_matches(a); }
    public static unsafe nint LyricText(string path) { fixed (byte* a = Utf8(path)) return fenneza_lyric_text(a); }
    public static unsafe nint SpeechVerify(string request) { fixed (byte* a = Utf8(request)) return fenneza_speech_verify(a); }
    /// <summary>
    /// For an empty text the import's summary says null comes back, so the result may be zero and
    /// Take then returns null.
    /// </summary>
    public static unsafe nint BibleSpoken(string text) { fixed (byte* a = Utf8(text)) return fenneza_bible_spoken(a); }
    public static unsafe nint LicenseCheck(string request) { fixed (byte* a = Utf8(request)) return fenneza_license_check(a); }
    public static unsafe nint LicenseRead(string text) { fixed (byte* a = Utf8(text)) return fenneza_license_read(a); }
    public static unsafe nint LicenseCovers(string request) { fixed (byte* a = Utf8(request)) return fenneza_license_covers(a); }
    public static unsafe nint LicenseMachine(string hardware) { fixed (byte* a = Utf8(hardware)) return fenneza_license_machine(a); }
    /// <summary>
    /// Both strings are pinned together; the int result is returned raw.
    /// </summary>
    public static unsafe int UpdateVerify(string path, string signature) { fixed (byte* a = Utf8(path)) fixed (byte* b = Utf8(signature)) return fenneza_update_verify(a, b); }

    // --------------------------------------------------------------- caption

    public static unsafe nint CaptionNew(string config) { fixed (byte* a = Utf8(config)) return fenneza_caption_new(a); }
    /// <summary>
    /// isFinal is an int flag and now a double, both passed unchanged; the import's summary allows
    /// a null result when a hypothesis arrives out of turn, which Take turns into null.
    /// </summary>
    public static unsafe nint CaptionReceive(nint caption, string text, int isFinal, double now) { fixed (byte* a = Utf8(text)) return fenneza_caption_receive(caption, a, isFinal, now); }
    public static unsafe int CaptionConfigure(nint caption, string config) { fixed (byte* a = Utf8(config)) return fenneza_caption_configure(caption, a); }
    /// <summary>
    /// Needs no caption handle; the request alone is converted.
    /// </summary>
    public static unsafe nint CaptionWrap(string request) { fixed (byte* a = Utf8(request)) return fenneza_caption_wrap(a); }

    // ----------------------------------------------------------------- bible

    public static unsafe nint BibleOpen(string path) { fixed (byte* a = Utf8(path)) return fenneza_bible_open(a); }
    public static unsafe nint BibleLookup(nint bible, string reference) { fixed (byte* a = Utf8(reference)) return fenneza_bible_lookup(bible, a); }
    public static unsafe nint BibleSearch(nint bible, string request) { fixed (byte* a = Utf8(request)) return fenneza_bible_search(bible, a); }
    /// <summary>
    /// bible and library are both handles passed unchanged; the request string is the only
    /// converted argument.
    /// </summary>
    public static unsafe nint BibleSong(nint bible, nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_bible_song(bible, library, a); }
    public static unsafe nint BiblePreview(nint bible, nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_bible_preview(bible, library, a); }

    // --------------------------------------------------------------- library

    public static unsafe nint LibraryOpen(string config) { fixed (byte* a = Utf8(config)) return fenneza_library_open(a); }
    /// <summary>
    /// slide is an unsigned index passed unchanged beside the converted path.
    /// </summary>
    public static unsafe nint LibraryScene(nint library, string path, uint slide) { fixed (byte* a = Utf8(path)) return fenneza_library_scene(library, a, slide); }
    /// <summary>
    /// The managed parameter is called request even where the import names it query; the text
    /// passes through unchanged.
    /// </summary>
    public static unsafe nint LibrarySongs(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_songs(library, a); }
    /// <summary>
    /// request here is what the import calls path; by its summary an unknown path gives a blank
    /// answer.
    /// </summary>
    public static unsafe nint LibrarySong(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_song(library, a); }
    public static unsafe nint LibrarySetLyric(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_set_lyric(library, a); }
    /// <summary>
    /// By the import's summary the change is persisted, so this call writes through rather than
    /// previewing.
    /// </summary>
    public static unsafe nint LibrarySetTemplate(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_set_template(library, a); }
    public static unsafe nint LibraryBakeSlides(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_bake_slides(library, a); }
    public static unsafe nint LibrarySetCategory(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_set_category(library, a); }
    public static unsafe nint LibrarySetSongBackground(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_set_song_background(library, a); }
    public static unsafe nint LibrarySetMediaRoot(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_set_media_root(library, a); }
    public static unsafe nint LibraryNewSong(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_new_song(library, a); }
    public static unsafe nint LibraryNewDeck(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_new_deck(library, a); }
    public static unsafe nint LibrarySlideElements(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_slide_elements(library, a); }
    public static unsafe nint LibraryEditSlide(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_edit_slide(library, a); }
    public static unsafe nint LibraryRestoreSlide(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_restore_slide(library, a); }
    public static unsafe nint LibraryFontFolder(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_font_folder(library, a); }
    public static unsafe nint LibraryStyledFace(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_styled_face(library, a); }
    public static unsafe nint LibraryImportPresentation(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_import_presentation(library, a); }
    public static unsafe nint LibraryDuplicates(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_duplicates(library, a); }
    public static unsafe nint LibraryRename(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_rename(library, a); }
    /// <summary>
    /// request is what the import calls path; the pointer result goes to Take like the others.
    /// </summary>
    public static unsafe nint LibraryForget(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_forget(library, a); }
    public static unsafe nint LibrarySetDefaultTemplate(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_set_default_template(library, a); }
    public static unsafe nint LibrarySplitSlide(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_split_slide(library, a); }
    public static unsafe nint LibraryJoinSlides(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_join_slides(library, a); }
    public static unsafe nint LibraryReline(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_reline(library, a); }
    public static unsafe nint LibraryArrange(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_arrange(library, a); }
    public static unsafe nint LibrarySetSlideTexts(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_set_slide_texts(library, a); }
    public static unsafe nint LibrarySetCopyright(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_set_copyright(library, a); }
    public static unsafe nint LibraryTranslationSources(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_translation_sources(library, a); }
    public static unsafe nint LibrarySetSlide(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_set_slide(library, a); }
    public static unsafe nint LibrarySetTimeline(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_set_timeline(library, a); }
    public static unsafe nint LibrarySetTransition(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_set_transition(library, a); }
    public static unsafe nint LibrarySongText(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_song_text(library, a); }
    public static unsafe nint LibrarySetSongText(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_set_song_text(library, a); }
    /// <summary>
    /// By the import's summary no saved override is an answer, not an error, so a null pointer here
    /// is a normal result and Take gives null.
    /// </summary>
    public static unsafe nint LibraryTemplate(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_template(library, a); }
    public static unsafe nint LibraryBroadcastTemplate(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_broadcast_template(library, a); }
    public static unsafe nint LibrarySaveTemplate(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_save_template(library, a); }
    /// <summary>
    /// By the import's summary built-in look-sets refuse deletion, and the reply pointer carries
    /// that outcome for Take to read.
    /// </summary>
    public static unsafe nint LibraryDeleteTemplate(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_delete_template(library, a); }
    /// <summary>
    /// Last of the library wrappers; like the rest it pins one request string and returns the
    /// engine's pointer for Take.
    /// </summary>
    public static unsafe nint LibraryTemplatePreview(nint library, string request) { fixed (byte* a = Utf8(request)) return fenneza_library_template_preview(library, a); }
}

/* A plain stand-in for the product's native engine (fenneza_engine, the Rust library), used so the
 * core runs and is tested on this machine; it is not the engine. It exports each function that
 * 002_FennezaCore/src/engine/host/Native.cs imports, with the same C signature, and answers plainly:
 * a fresh handle from each _new/_open, 0 (Native.Ok) from commands, the plainest JSON of the shape
 * its C# caller reads, blank frames. A store keeps what it was saved with, in its own file. The
 * licence check answers unlicensed with the watermark on; licence reading, machine coverage and
 * update signatures refuse; the remote server does not start. Strings returned are malloc'd UTF-8,
 * freed by fenneza_string_free. Build: cc -shared -fPIC -o libfenneza_engine.so fenneza_engine.c */
#define _GNU_SOURCE
#include <errno.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <dirent.h>
#include <sys/stat.h>

typedef const char *text;                       /* NUL-terminated UTF-8 from the host */
typedef struct Song { char *path, *pathq, *title, *category; struct Song *next; } Song; /* *q, title, category: JSON tokens */
typedef struct { char *folder; Song *songs; } Library;
typedef struct { char *path; } Store;
typedef struct { char *lists; } Playlists;
typedef struct { int unused; } Handle;

enum { OK = 0, BAD_ARGUMENT = 1, FAILED = 3 };  /* Native.Ok, Native.BadArgument, Native.Failed */

static _Thread_local char *last_error;

static char *fmt(text f, ...)
{
    va_list a, b;
    va_start(a, f); va_copy(b, a);
    int n = vsnprintf(NULL, 0, f, a);
    char *s = malloc((size_t)n + 1);
    if (s) vsnprintf(s, (size_t)n + 1, f, b);
    va_end(a); va_end(b);
    return s;
}
static char *dup(text s) { return fmt("%s", s ? s : ""); }
static char *cat(char *a, char *b) { char *s = fmt("%s%s", a, b); free(a); free(b); return s; }
static void *fail(text message) { free(last_error); last_error = dup(message); return NULL; }
static int failed(int code, text message) { fail(message); return code; }
static void *fresh(size_t size) { return calloc(1, size); }
static int blank(uint32_t height, uint8_t *bgra, size_t stride) { if (bgra) memset(bgra, 0, height * stride); return OK; }

/* ------------------------------------------------------------------ just enough JSON */

static text ws(text p) { while (p && (*p == ' ' || *p == '\t' || *p == '\n' || *p == '\r')) p++; return p; }

/* The end of the JSON value at p, or NULL when there is none. */
static text span(text p)
{
    p = ws(p);
    if (!p || !*p) return NULL;
    if (*p == '"') {
        for (p++; *p && *p != '"'; p++) if (*p == '\\' && !*++p) return NULL;
        return *p ? p + 1 : NULL;
    }
    if (*p == '{' || *p == '[') {
        for (int depth = 0; *p; p++)
            if (*p == '"') { if (!(p = span(p))) return NULL; p--; }
            else if (*p == '{' || *p == '[') depth++;
            else if ((*p == '}' || *p == ']') && --depth == 0) return p + 1;
        return NULL;
    }
    text s = p;
    while (*p && !strchr(",:}] \t\r\n", *p)) p++;
    return p > s ? p : NULL;
}

/* The value of key in the JSON object json, its length in *n; NULL when absent. */
static text field(text json, text key, int *n)
{
    text p = ws(json), k, v, e;
    if (!p || *p != '{') return NULL;
    for (p = ws(p + 1); *p == '"'; p = ws(p + 1)) {
        if (!(k = span(p)) || *(v = ws(k)) != ':' || !(e = span(v + 1))) return NULL;
        v = ws(v + 1);
        if ((size_t)(k - p - 2) == strlen(key) && !strncmp(p + 1, key, strlen(key))) { *n = (int)(e - v); return v; }
        if (*(p = ws(e)) != ',') return NULL;
    }
    return NULL;
}

/* The string at key as a JSON token, "" when it is absent or not a string. */
static text str(text json, text key, int *n)
{
    text v = field(json, key, n);
    if (!v || *v != '"') { v = "\"\""; *n = 2; }
    return v;
}

/* The text of a JSON string token, unescaped; NULL when it is not a string. */
static char *unquote(text p, int n)
{
    if (!p || n < 2 || *p != '"') return NULL;
    char *s = malloc((size_t)n), *o = s;
    for (text q = p + 1, e = p + n - 1; q < e; q++) {
        if (*q != '\\') { *o++ = *q; continue; }
        switch (*++q) {
        case 'b': *o++ = '\b'; break;
        case 'f': *o++ = '\f'; break;
        case 'n': *o++ = '\n'; break;
        case 'r': *o++ = '\r'; break;
        case 't': *o++ = '\t'; break;
        case 'u': {
            char h[5] = {0};
            unsigned long c = strtoul(memcpy(h, q + 1, 4), NULL, 16);
            q += 4;
            if (c >= 0xD800 && c < 0xDC00 && q[1] == '\\' && q[2] == 'u') {
                c = 0x10000 + ((c - 0xD800) << 10) + (strtoul(memcpy(h, q + 3, 4), NULL, 16) - 0xDC00);
                q += 6;
            }
            if (c < 0x80) *o++ = (char)c;
            else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 63)); }
            else if (c < 0x10000) { *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | (c >> 6 & 63)); *o++ = (char)(0x80 | (c & 63)); }
            else { *o++ = (char)(0xF0 | c >> 18); *o++ = (char)(0x80 | (c >> 12 & 63)); *o++ = (char)(0x80 | (c >> 6 & 63)); *o++ = (char)(0x80 | (c & 63)); }
            break;
        }
        default: *o++ = *q;
        }
    }
    *o = 0;
    return s;
}

/* s as a JSON string token. */
static char *quote(text s)
{
    char *t = malloc(strlen(s) * 6 + 3), *o = t;
    *o++ = '"';
    for (; *s; s++) {
        unsigned char c = (unsigned char)*s;
        if (c == '"' || c == '\\') { *o++ = '\\'; *o++ = (char)c; }
        else if (c < 0x20) o += sprintf(o, "\\u%04x", c);
        else *o++ = (char)c;
    }
    *o++ = '"'; *o = 0;
    return t;
}

/* The text of the string at key, NULL when absent or not a string. */
static char *text_at(text json, text key) { int n = 0; text v = field(json, key, &n); return v && *v == '"' ? unquote(v, n) : NULL; }
static double number_at(text json, text key, double otherwise)
{
    int n = 0; text v = field(json, key, &n);
    return v && (*v == '-' || (*v >= '0' && *v <= '9')) ? strtod(v, NULL) : otherwise;
}
static int true_at(text json, text key) { int n = 0; text v = field(json, key, &n); return v && !strncmp(v, "true", 4); }

/* The items of a JSON array: for (text i = first(array); i; i = after(i)). */
static text first(text array) { if (!array || *(array = ws(array)) != '[') return NULL; array = ws(array + 1); return *array == ']' ? NULL : array; }
static text after(text item) { text e = span(item); if (!e || *(e = ws(e)) != ',') return NULL; return ws(e + 1); }

/* Whether the JSON array at key holds the string s. */
static int holds(text json, text key, text s)
{
    int n = 0;
    for (text p = first(field(json, key, &n)), e; p && *p == '"' && (e = span(p)); p = after(p)) {
        char *t = unquote(p, (int)(e - p)); int same = !strcmp(t, s); free(t);
        if (same) return 1;
    }
    return 0;
}

/* ------------------------------------------------------------------ files */

static char *slurp(FILE *f)
{
    char *s = NULL;
    size_t n = 0, got;
    do { s = realloc(s, n + 4097); n += got = fread(s + n, 1, 4096, f); } while (got == 4096);
    s[n] = 0;
    fclose(f);
    return s;
}

static int spill(text path, text data)
{
    char *saving = fmt("%s.saving", path);
    FILE *f = fopen(saving, "wb");
    int ok = f && fputs(data, f) >= 0;
    if (f && fclose(f)) ok = 0;
    ok = ok && !rename(saving, path);
    if (!ok) { int e = errno; remove(saving); errno = e; }
    free(saving);
    return ok;
}

/* ------------------------------------------------------------------ basics */

uint32_t fenneza_abi_version(void) { return 1; }
void fenneza_string_free(char *text) { free(text); }
char *fenneza_last_error(void) { return last_error ? dup(last_error) : NULL; }

/* ------------------------------------------------------------------ engine: blank frames */

Handle *fenneza_engine_new(text config) { return fresh(sizeof(Handle)); }
void fenneza_engine_free(Handle *engine) { free(engine); }
int fenneza_engine_set_scene(Handle *engine, text scene) { return OK; }
int fenneza_engine_set_stage(Handle *engine, text scene) { return OK; }
int fenneza_engine_render(Handle *engine, uint32_t width, uint32_t height, uint8_t *bgra, size_t stride) { return blank(height, bgra, stride); }
int fenneza_engine_render_ahead(Handle *engine, uint32_t width, uint32_t height, uint8_t *bgra, size_t stride, uint64_t ahead_micros) { return blank(height, bgra, stride); }
int fenneza_engine_render_broadcast(Handle *engine, uint32_t width, uint32_t height, uint8_t *bgra, size_t stride) { return blank(height, bgra, stride); }
int fenneza_engine_render_stage(Handle *engine, uint32_t width, uint32_t height, float points, uint8_t *bgra, size_t stride) { return blank(height, bgra, stride); }
int fenneza_engine_render_still(Handle *engine, text scene, uint32_t width, uint32_t height, uint8_t *bgra, size_t stride) { return blank(height, bgra, stride); }
int fenneza_video_still(text path, double at, uint32_t width, uint32_t height, int fill, uint8_t *bgra, size_t stride) { return blank(height, bgra, stride); }
int fenneza_engine_animating(Handle *engine) { return 0; }
int fenneza_engine_needs_render(Handle *engine) { return 0; }
int fenneza_engine_broadcast_animating(Handle *engine) { return 0; }
uint64_t fenneza_engine_picture_key(Handle *engine) { return 0; }
int fenneza_engine_screen_size(Handle *engine, uint32_t width, uint32_t height) { return OK; }
int fenneza_engine_stream_start(Handle *engine, Handle *music, text settings) { return OK; }
int fenneza_engine_stream_stop(Handle *engine) { return OK; }
int fenneza_engine_stream_sound(Handle *engine, Handle *music) { return OK; }
int fenneza_engine_stream_level(Handle *engine, text request) { return OK; }
int fenneza_engine_ndi_start(Handle *engine, text settings) { return OK; }
int fenneza_engine_ndi_stop(Handle *engine) { return OK; }
int fenneza_engine_sound(Handle *engine, text sound) { return OK; }
int fenneza_engine_clip(Handle *engine, text command) { return OK; }
char *fenneza_engine_status(Handle *engine) { return dup("{}"); }
char *fenneza_engine_stage_feed(Handle *engine) { return NULL; }
char *fenneza_layout(text request) { return dup("{\"hiddenLines\":0}"); }
int fenneza_picture_prepare(text path, int width, int height) { return OK; }
int fenneza_clip_preroll(text path) { return OK; }
double fenneza_media_duration(text path) { return 0; }
int fenneza_media_upright(text path) { return 1; }

/* ------------------------------------------------------------------ frames, sound, devices */

int fenneza_frames_push(text id, uint32_t width, uint32_t height, uint8_t *bgra, size_t stride) { return OK; }
int fenneza_frames_close(text id) { return OK; }
int fenneza_frames_hold(text id, int held) { return OK; }
int fenneza_capture_start(text id, int kind, int64_t handle) { return OK; }
int fenneza_capture_stop(text id) { return OK; }
char *fenneza_capture_status(text id) { return NULL; }
/* Room for four sources of five numbers each; all silent. */
int fenneza_sound_meters(float *levels, size_t count) { if (levels) memset(levels, 0, count * sizeof *levels); return 20; }
char *fenneza_displays(void) { return dup("[]"); }
char *fenneza_sound_outputs(void) { return dup("[]"); }
char *fenneza_sound_inputs(void) { return dup("[]"); }

Handle *fenneza_music_new(text config) { return fresh(sizeof(Handle)); }
void fenneza_music_free(Handle *music) { free(music); }
int fenneza_music_send(Handle *music, text command) { return OK; }
char *fenneza_music_status(Handle *music) { return NULL; }
char *fenneza_music_analyse(text path) { return dup("{\"peaks\":[],\"loudness\":null}"); }

/* ------------------------------------------------------------------ live board, playlists, stage */

/* The live board keeps its state as the JSON object EngineLive reads. A command naming one of its fields
 * ({"black":true}) sets it; {"send":n} puts position n live and counts the send; toggleBlack, toggleClear
 * and toggleClock flip their flag; a countdown keeps the target, label and service its start gives until
 * it is stopped or, a service countdown, the service begins at or after its target. Other commands leave
 * the board as it is. A scene is the inputs it is given. */
typedef struct { char *state; } Board;

/* json (malloc'd, freed) with key set to the JSON token value. */
static char *put(char *json, text key, text value)
{
    int n = 0;
    text v = field(json, key, &n);
    char *s = v ? fmt("%.*s%s%s", (int)(v - json), json, value, v + n)
                : fmt("%.*s,\"%s\":%s}", (int)(strrchr(json, '}') - json), json, key, value);
    free(json);
    return s;
}

/* The board with the countdown a start gives ({"until","label","service"}), or with none. */
static char *countdown(char *state, text start)
{
    int n = 0;
    text until = start ? field(start, "until", &n) : NULL;
    char *target = until ? fmt("%.*s", n, until) : dup("null");
    text label = start ? field(start, "label", &n) : NULL;
    char *word = label ? fmt("%.*s", n, label) : dup("null");
    state = put(put(put(put(state, "countdownTarget", target), "countdownPaused", "null"), "countdownLabel", word),
                "countdownService", start && true_at(start, "service") ? "true" : "false");
    free(target); free(word);
    return state;
}

Board *fenneza_live_new(void)
{
    Board *board = fresh(sizeof *board);
    board->state = dup("{\"live\":null,\"words\":null,\"preview\":null,\"previewBlank\":false,\"previewMode\":false,"
               "\"cleared\":false,\"black\":false,\"locked\":false,\"showsLogo\":false,\"message\":null,"
               "\"look\":{\"background\":true,\"media\":true,\"words\":true,\"props\":true,\"message\":true,\"clock\":true,\"logo\":true},"
               "\"lockRefusals\":0,\"sends\":0,\"jumps\":0,\"takes\":0,\"showsClock\":false,\"stopwatchBanked\":0,"
               "\"messageStyle\":\"overlay\",\"autoOn\":false,\"autoSeconds\":8,\"autoLoops\":true,\"autoOff\":false,"
               "\"queue\":[],\"props\":[],\"captureBehind\":false}");
    return board;
}
void fenneza_live_free(Board *board) { if (board) free(board->state); free(board); }
char *fenneza_live_scene(Board *board, text request) { return dup(request); }
char *fenneza_live_send(Board *board, text command)
{
    static const char *flips[][2] = { {"\"toggleBlack\"", "black"}, {"\"toggleClear\"", "cleared"}, {"\"toggleClock\"", "showsClock"} };
    text word = ws(command), k, v;
    int n = 0;
    for (size_t i = 0; i < sizeof flips / sizeof *flips; i++)
        if (!strcmp(word, flips[i][0])) board->state = put(board->state, flips[i][1], true_at(board->state, flips[i][1]) ? "false" : "true");
    if (!strcmp(word, "\"stopCountdown\"")) board->state = countdown(board->state, NULL);
    char *key = *word == '{' && (k = span(ws(word + 1))) ? unquote(ws(word + 1), (int)(k - ws(word + 1))) : NULL;
    char *value = key && (v = field(word, key, &n)) ? fmt("%.*s", n, v) : NULL;
    if (!value) { }
    else if (!strcmp(key, "send")) {
        char *sends = fmt("%.0f", number_at(board->state, "sends", 0) + 1);
        board->state = put(put(board->state, "live", value), "sends", sends);
        free(sends);
    }
    else if (!strcmp(key, "startCountdown")) board->state = countdown(board->state, value);
    else if (!strcmp(key, "serviceBegins")) {
        if (true_at(board->state, "countdownService") && number_at(board->state, "countdownTarget", 1e300) <= number_at(value, "at", -1e300))
            board->state = countdown(board->state, NULL);
    }
    else if (field(board->state, key, &n)) board->state = put(board->state, key, value);
    free(key); free(value);
    return dup(board->state);
}

/* The playlists handed over by a "list" command are what every answer shows. */
Playlists *fenneza_playlist_new(void) { return fresh(sizeof(Playlists)); }
void fenneza_playlist_free(Playlists *playlists) { if (playlists) free(playlists->lists); free(playlists); }
char *fenneza_playlist_send(Playlists *playlists, text command)
{
    int n = 0, m = 0;
    text list = field(command, "list", &n), given = list ? field(list, "playlists", &m) : NULL;
    if (given && *given == '[') { free(playlists->lists); playlists->lists = fmt("%.*s", m, given); }
    return fmt("{\"changed\":false,\"playlists\":%s,\"selected\":null,\"id\":null}", playlists->lists ? playlists->lists : "[]");
}

char *fenneza_stage_layouts(void) { return dup("{\"kinds\":[],\"presets\":[]}"); }

/* ------------------------------------------------------------------ store: a JSON list in its file */

Store *fenneza_store_open(text path, text kind)
{
    if (!path || !*path) return fail("no path for the store");
    Store *store = fresh(sizeof *store);
    store->path = dup(path);
    return store;
}
void fenneza_store_free(Store *store) { if (store) free(store->path); free(store); }

char *fenneza_store_load(Store *store)
{
    FILE *f = fopen(store->path, "rb");
    if (!f && errno != ENOENT) return fail(strerror(errno));
    char *items = f ? slurp(f) : dup("");
    text end = span(items);
    text state = !*ws(items) ? "nothing" : *ws(items) == '[' && end && !*ws(end) ? "read" : "unreadable";
    char *answer = fmt("{\"state\":\"%s\",\"items\":%s,\"skipped\":0,\"fromBackup\":false}", state, *state == 'r' ? items : "[]");
    free(items);
    return answer;
}

int fenneza_store_save(Store *store, text items)
{
    if (!items) return failed(BAD_ARGUMENT, "nothing to save");
    return spill(store->path, items) ? OK : failed(FAILED, strerror(errno));
}

int fenneza_store_start_over(Store *store) { return spill(store->path, "[]") ? OK : failed(-1, strerror(errno)); }

/* ------------------------------------------------------------------ remote: rules plain, no server */

Handle *fenneza_remote_access_new(text config) { return fresh(sizeof(Handle)); }
void fenneza_remote_access_free(Handle *access) { free(access); }
char *fenneza_remote_access_send(Handle *access, text command)
{
    return dup("{\"tokens\":[],\"tokensChanged\":false,\"guessed\":false,\"closed\":false,"
               "\"outcome\":\"wrongPin\",\"token\":null,\"retryAfter\":0,\"valid\":false,\"revoked\":false}");
}

char *fenneza_remote_check(text question)
{
    int n = 0;
    text pin = field(question, "isValidPin", &n);
    if (pin) return dup(n == 8 && strspn(pin + 1, "0123456789") == 6 ? "{\"answer\":true}" : "{\"answer\":false}");
    if (field(question, "newPin", &n)) return dup("{\"answer\":\"000000\"}");
    if (field(question, "newToken", &n) || field(question, "fingerprint", &n) || field(question, "device", &n))
        return dup("{\"answer\":\"\"}");
    return dup("{\"answer\":false}");
}

Handle *fenneza_remote_server_start(text config, Handle *access, void (*call)(intptr_t, text, text, intptr_t), intptr_t user)
{
    return fail("the stand-in engine has no remote server");
}
int fenneza_remote_server_port(Handle *server) { return 0; }
void fenneza_remote_server_stop(Handle *server) { }
int fenneza_remote_server_has_listeners(Handle *server, text channel) { return 0; }
int fenneza_remote_server_publish(Handle *server, text channel, text json) { return OK; }
void fenneza_remote_reply(Handle *reply, int status, text json) { }
void fenneza_remote_reply_picture(Handle *reply, const uint8_t *jpeg, size_t length, text revision) { }

/* ------------------------------------------------------------------ speech, captions, text */

char *fenneza_speech_models(void) { return dup("[]"); }
char *fenneza_speech_verify(text request) { return dup("{}"); }
Handle *fenneza_caption_new(text config) { return fresh(sizeof(Handle)); }
void fenneza_caption_free(Handle *caption) { free(caption); }
char *fenneza_caption_receive(Handle *caption, text words, int is_final, double now) { return dup("{\"text\":\"\"}"); }
char *fenneza_caption_tick(Handle *caption, double now) { return NULL; }
int fenneza_caption_reset(Handle *caption) { return OK; }
int fenneza_caption_configure(Handle *caption, text config) { return OK; }
char *fenneza_caption_wrap(text request) { return dup("[]"); }
char *fenneza_qr(text words) { return dup("{\"size\":0,\"dark\":\"\"}"); }
char *fenneza_lyric_text(text path) { return dup(""); }
char *fenneza_rtf_text(text path) { return dup(""); }

/* Nothing matches, one answer a text. */
char *fenneza_text_matches(text request)
{
    int n = 0;
    text p = field(request, "texts", &n);
    char *answer = dup("{\"matches\":[");
    if (p && *p == '[')
        for (p = ws(p + 1); *p && *p != ']' && (p = span(p)); ) {
            answer = cat(answer, dup(answer[12] ? ",false" : "false"));
            if (*(p = ws(p)) == ',') p = ws(p + 1);
        }
    return cat(answer, dup("]}"));
}

/* ------------------------------------------------------------------ backup
 * Plain answers of the shapes EngineBackup (Fenneza.Backup) reads. The manifest is
 * {"rootFolderId":s,"lastCompleted":seconds since 2001,"files":{"<part folder>/<path>":{"id","size","modified"}}}.
 * diff walks each chosen part's root (in settings leaving out the manifest and the 복원-대기 staging);
 * a file is unchanged when the manifest holds it with the same size and modified time. */

static const char *backup_parts[][2] = {
    {"songs", "곡"}, {"background", "배경"}, {"video", "영상"}, {"image", "이미지"},
    {"audio", "음악"}, {"slideImages", "슬라이드 이미지"}, {"settings", "설정"},
};

typedef struct { char *upload; int files, unchanged; long long bytes; char *manifest; } BackupWalk;

static void backup_walk(BackupWalk *w, const char *dir, const char *rel, int settings)
{
    DIR *d = opendir(dir);
    if (!d) return;
    for (struct dirent *e; (e = readdir(d)); ) {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        if (settings && (!strcmp(e->d_name, "backup-manifest.json") || !strcmp(e->d_name, ".backup-manifest.json.saving") || !strcmp(e->d_name, "복원-대기"))) continue;
        char *path = fmt("%s/%s", dir, e->d_name), *relative = fmt("%s/%s", rel, e->d_name);
        struct stat st;
        if (stat(path, &st)) { free(path); free(relative); continue; }
        if (S_ISDIR(st.st_mode)) backup_walk(w, path, relative, 0);
        else if (S_ISREG(st.st_mode)) {
            double modified = (double)(st.st_mtim.tv_sec - 978307200) + st.st_mtim.tv_nsec / 1e9;
            int n = 0; text files = w->manifest ? field(w->manifest, "files", &n) : NULL;
            text known = files ? field(files, relative, &n) : NULL;
            char *id = known ? text_at(known, "id") : NULL;
            w->files++; w->bytes += st.st_size;
            if (known && number_at(known, "size", -1) == (double)st.st_size && number_at(known, "modified", 0) - modified < 0.01 && modified - number_at(known, "modified", 0) < 0.01) w->unchanged++;
            else {
                char *qp = quote(path), *qr = quote(relative), *qi = id ? quote(id) : dup("null");
                w->upload = cat(w->upload, fmt("%s{\"path\":%s,\"relativePath\":%s,\"size\":%lld,\"modified\":%.3f,\"replaces\":%s}",
                    w->upload[1] ? "," : "", qp, qr, (long long)st.st_size, modified, qi));
                free(qp); free(qr); free(qi);
            }
            free(id);
        }
        free(path); free(relative);
    }
    closedir(d);
}

char *fenneza_backup_diff(text request)
{
    int n = 0;
    text plan = field(request, "plan", &n), roots = field(request, "roots", &n);
    if (!plan || !roots) return fail("backup diff: no plan or roots");
    BackupWalk w = { dup("["), 0, 0, 0, text_at(request, "manifest") };
    for (size_t i = 0; i < sizeof backup_parts / sizeof *backup_parts; i++) {
        if (!holds(plan, "parts", backup_parts[i][0])) continue;
        char *root = text_at(roots, backup_parts[i][0]);
        if (root) backup_walk(&w, root, backup_parts[i][1], !strcmp(backup_parts[i][0], "settings"));
        free(root);
    }
    char *answer = fmt("{\"files\":%d,\"upload\":%s],\"unchanged\":%d,\"removed\":[],\"bytes\":%lld}", w.files, w.upload, w.unchanged, w.bytes);
    free(w.upload); free(w.manifest);
    return answer;
}

char *fenneza_backup_record(text request)
{
    int n = 0;
    char *manifest = text_at(request, "manifest"), *root = text_at(request, "rootFolderId");
    if (!root && manifest) root = text_at(manifest, "rootFolderId");
    text completed = field(request, "completed", &n);
    char *last = completed && *completed != 'n' ? fmt("%.*s", n, completed)
               : manifest && field(manifest, "lastCompleted", &n) ? fmt("%.*s", n, field(manifest, "lastCompleted", &n)) : dup("null");
    char *files = dup("{");
    text p = field(request, "recorded", &n), e;
    char *written = dup("\n");                                     /* the keys written, each between newlines */
    if (p && *p == '[')
        for (p = ws(p + 1); *p == '{' && (e = span(p)); p = ws(p)) {
            char *item = fmt("%.*s", (int)(e - p), p), *rel = text_at(item, "relativePath"), *id = text_at(item, "driveFileId");
            int sn = 0, mn = 0; text size = field(item, "size", &sn), modified = field(item, "modified", &mn);
            char *qr = quote(rel ? rel : ""), *qi = quote(id ? id : "");
            files = cat(files, fmt("%s%s:{\"id\":%s,\"size\":%.*s,\"modified\":%.*s}", files[1] ? "," : "", qr, qi,
                size ? sn : 4, size ? size : "null", modified ? mn : 4, modified ? modified : "null"));
            written = cat(written, fmt("%s\n", rel ? rel : ""));
            free(item); free(rel); free(id); free(qr); free(qi);
            p = ws(e); if (*p == ',') p++;
        }
    text old = manifest ? field(manifest, "files", &n) : NULL, k, v, end;
    if (old && *old == '{')
        for (p = ws(old + 1); *p == '"' && (k = span(p)) && *(v = ws(k)) == ':' && (end = span(v + 1)); p = ws(p)) {
            char *key = unquote(p, (int)(k - p)), *line = fmt("\n%s\n", key);
            if (!strstr(written, line)) files = cat(files, fmt("%s%.*s", files[1] ? "," : "", (int)(end - p), p));
            free(key); free(line);
            p = ws(end); if (*p == ',') p++;
        }
    char *qroot = root ? quote(root) : dup("null");
    char *answer = fmt("{\"rootFolderId\":%s,\"lastCompleted\":%s,\"files\":%s}}", qroot, last, files);
    free(manifest); free(root); free(last); free(files); free(written); free(qroot);
    return answer;
}

char *fenneza_backup_restore_plan(text request)
{
    int n = 0;
    text entries = field(request, "entries", &n), roots = field(request, "roots", &n), p, e;
    int overwrite = field(request, "overwrite", &n) && !strncmp(field(request, "overwrite", &n), "true", 4);
    double free_space = number_at(request, "free", -1);
    long long bytes = 0, count[7] = {0}, size_of[7] = {0}, spare = 100LL << 20;
    int unchanged = 0;
    char *download = dup("["), *kept = dup("[");
    if (entries && *entries == '[')
        for (p = ws(entries + 1); *p == '{' && (e = span(p)); p = ws(p)) {
            char *item = fmt("%.*s", (int)(e - p), p), *path = text_at(item, "path"), *id = text_at(item, "id");
            long long size = (long long)number_at(item, "size", 0);
            char *slash = path ? strchr(path, '/') : NULL;
            for (size_t i = 0; slash && i < 7; i++) {
                if (strncmp(path, backup_parts[i][1], (size_t)(slash - path)) || backup_parts[i][1][slash - path]) continue;
                if (!holds(request, "parts", backup_parts[i][0])) break;
                count[i]++; size_of[i] += size;
                char *root = text_at(roots, backup_parts[i][0]), *destination = fmt("%s%s", root ? root : "", slash);
                struct stat st;
                int there = !stat(destination, &st);
                if (there && st.st_size == size) unchanged++;
                else if (there && !overwrite) { char *q = quote(path); kept = cat(kept, fmt("%s%s", kept[1] ? "," : "", q)); free(q); }
                else {
                    char *qi = quote(id ? id : ""), *qd = quote(destination);
                    download = cat(download, fmt("%s{\"id\":%s,\"destination\":%s}", download[1] ? "," : "", qi, qd));
                    bytes += size; free(qi); free(qd);
                }
                free(root); free(destination);
                break;
            }
            free(item); free(path); free(id);
            p = ws(e); if (*p == ',') p++;
        }
    char *parts = dup("{");
    for (size_t i = 0; i < 7; i++)
        if (count[i]) parts = cat(parts, fmt("%s\"%s\":{\"count\":%lld,\"bytes\":%lld}", parts[1] ? "," : "", backup_parts[i][0], count[i], size_of[i]));
    char *answer = fmt("{\"parts\":%s},\"download\":%s],\"unchanged\":%d,\"kept\":%s],\"fits\":%s,\"bytes\":%lld,\"spareBytes\":%lld}",
        parts, download, unchanged, kept, free_space < 0 || free_space - bytes >= spare ? "true" : "false", bytes, spare);
    free(parts); free(download); free(kept);
    return answer;
}

/* ------------------------------------------------------------------ licence and updates: unlicensed, refusing */

char *fenneza_license_check(text request)
{
    return dup("{\"state\":\"demo\",\"watermark\":true,\"trialEnds\":null,\"license\":null,\"activated\":false,"
               "\"problem\":null,\"judgedAt\":null,\"seenWasWrong\":false,\"trialStarted\":null,\"clockBeforeBuild\":false}");
}
char *fenneza_license_read(text key) { return fail("the stand-in engine reads no licence key"); }
char *fenneza_license_covers(text request) { return dup("{\"covers\":false}"); }
char *fenneza_license_machine(text hardware) { return dup(hardware); }
int fenneza_update_verify(text path, text signature) { return failed(FAILED, "the stand-in engine verifies no update signature"); }

/* ------------------------------------------------------------------ Bible: an empty one */

Handle *fenneza_bible_open(text path) { return fresh(sizeof(Handle)); }
void fenneza_bible_free(Handle *bible) { free(bible); }
char *fenneza_bible_books(Handle *bible) { return dup("{\"books\":[]}"); }
char *fenneza_bible_lookup(Handle *bible, text reference)
{
    return dup("{\"book\":0,\"chapter\":0,\"verse\":null,\"endChapter\":0,\"endVerse\":null,\"label\":\"\","
               "\"verses\":[],\"context\":[],\"attribution\":null,\"slides\":0}");
}
char *fenneza_bible_search(Handle *bible, text request) { return dup("{\"verses\":[],\"total\":0}"); }
char *fenneza_bible_song(Handle *bible, Library *library, text request) { return dup("{\"path\":\"\"}"); }
char *fenneza_bible_preview(Handle *bible, Library *library, text request) { return dup("{\"count\":0,\"page\":0,\"scene\":{}}"); }
char *fenneza_bible_spoken(text words) { return dup("{\"references\":[]}"); }

/* ------------------------------------------------------------------ song library: new songs kept in memory */

Library *fenneza_library_open(text config)
{
    int n = 0;
    text songs = field(config, "songs", &n);
    Library *library = fresh(sizeof *library);
    library->folder = songs ? unquote(songs, n) : NULL;
    if (!library->folder) library->folder = dup("");
    return library;
}

void fenneza_library_free(Library *library)
{
    if (!library) return;
    for (Song *s = library->songs, *next; s; s = next) {
        next = s->next;
        free(s->path); free(s->pathq); free(s->title); free(s->category); free(s);
    }
    free(library->folder);
    free(library);
}

static Song *find(Library *library, text path)
{
    Song *s = library->songs;
    while (s && (!path || strcmp(s->path, path))) s = s->next;
    return s;
}

/* Files a new song or deck under its title and answers its path. */
static char *keep(Library *library, text request)
{
    int n = 0, m = 0;
    text title = str(request, "title", &n), category = str(request, "category", &m);
    char *name = unquote(title, n);
    Song *s = fresh(sizeof *s), **end = &library->songs;
    s->path = fmt("%s/%s.fenneza", library->folder, *name ? name : "song");
    s->pathq = quote(s->path);
    s->title = fmt("%.*s", n, title);
    s->category = fmt("%.*s", m, category);
    free(name);
    while (*end) end = &(*end)->next;
    *end = s;
    return fmt("{\"path\":%s}", s->pathq);
}

char *fenneza_library_new_song(Library *library, text song) { return keep(library, song); }
char *fenneza_library_new_deck(Library *library, text deck) { return keep(library, deck); }

char *fenneza_library_status(Library *library)
{
    int count = 0;
    for (Song *s = library->songs; s; s = s->next) count++;
    char *folder = quote(library->folder);
    char *answer = fmt("{\"folder\":%s,\"songs\":%d,\"templates\":0,\"problems\":[],\"unreadable\":[]}", folder, count);
    free(folder);
    return answer;
}

char *fenneza_library_songs(Library *library, text query)
{
    int n = 0, m = 0;
    text words = str(query, "query", &n), category = field(query, "category", &m);
    char *want = fmt("%.*s", n - 2, words + 1), *songs = dup(""), *kinds = dup("");
    if (category && *category != '"') category = NULL;
    for (Song *s = library->songs; s; s = s->next) {
        if (*want && !strcasestr(s->title, want)) continue;
        if (category && (strlen(s->category) != (size_t)m || strncmp(s->category, category, (size_t)m))) continue;
        songs = cat(songs, fmt("%s{\"path\":%s,\"title\":%s,\"documentTitle\":null,\"category\":%s,\"slides\":0,"
                               "\"pictures\":0,\"modified\":null,\"imageDeck\":false}", *songs ? "," : "", s->pathq, s->title, s->category));
    }
    for (Song *s = library->songs, *t; s; s = s->next) {
        for (t = library->songs; t != s && strcmp(t->category, s->category); t = t->next) { }
        if (t == s && strcmp(s->category, "\"\"")) kinds = cat(kinds, fmt("%s%s", *kinds ? "," : "", s->category));
    }
    char *answer = fmt("{\"songs\":[%s],\"categories\":[%s]}", songs, kinds);
    free(want); free(songs); free(kinds);
    return answer;
}

/* Blank when the path is unknown. */
char *fenneza_library_song(Library *library, text path)
{
    Song *s = find(library, path);
    return fmt("{\"path\":%s,\"title\":%s,\"storedTitle\":%s,\"category\":%s,\"templateID\":\"\",\"size\":[1920,1080],"
               "\"notes\":\"\",\"groups\":[],\"slides\":[],\"arrangements\":[]}",
               s ? s->pathq : "\"\"", s ? s->title : "\"\"", s ? s->title : "\"\"", s ? s->category : "\"\"");
}

char *fenneza_library_forget(Library *library, text path)
{
    for (Song **at = &library->songs, *s; (s = *at); at = &s->next)
        if (!strcmp(s->path, path ? path : "")) {
            *at = s->next;
            free(s->path); free(s->pathq); free(s->title); free(s->category); free(s);
            break;
        }
    return dup("{}");
}

/* The request's own value at key, under the name answered. */
static char *echo(text request, text key, text name, text otherwise)
{
    int n = 0;
    text v = field(request, key, &n);
    if (!v) { v = otherwise; n = (int)strlen(otherwise); }
    return fmt("{\"%s\":%.*s}", name, n, v);
}

char *fenneza_library_rename(Library *library, text rename) { return echo(rename, "path", "path", "\"\""); }
char *fenneza_library_import_presentation(Library *library, text import) { return echo(import, "path", "path", "\"\""); }
char *fenneza_library_styled_face(Library *library, text asked) { return echo(asked, "name", "name", "\"\""); }
char *fenneza_library_set_default_template(Library *library, text choice) { return echo(choice, "id", "default", "null"); }

char *fenneza_library_refresh(Library *library) { return dup("{\"changed\":false,\"unreadable\":[]}"); }
char *fenneza_library_templates(Library *library) { return dup("[]"); }
char *fenneza_library_fonts(Library *library) { return dup("{\"preferred\":[],\"others\":[]}"); }
char *fenneza_library_scene(Library *library, text path, uint32_t slide) { return dup("{\"scene\":{},\"problems\":[]}"); }
char *fenneza_library_template_preview(Library *library, text request) { return dup("{\"scene\":{},\"problems\":[]}"); }
char *fenneza_library_set_lyric(Library *library, text edit) { return dup("{\"changed\":false}"); }
char *fenneza_library_set_template(Library *library, text choice) { return dup("{\"changed\":false}"); }
char *fenneza_library_bake_slides(Library *library, text request) { return dup("{\"changed\":false}"); }
char *fenneza_library_set_slide(Library *library, text request) { return dup("{\"changed\":false}"); }
char *fenneza_library_split_slide(Library *library, text request) { return dup("{\"changed\":false}"); }
char *fenneza_library_join_slides(Library *library, text request) { return dup("{\"changed\":false}"); }
char *fenneza_library_set_slide_texts(Library *library, text request) { return dup("{\"changed\":false}"); }
char *fenneza_library_set_timeline(Library *library, text request) { return dup("{\"changed\":false}"); }
char *fenneza_library_set_transition(Library *library, text request) { return dup("{\"changed\":false}"); }
char *fenneza_library_set_copyright(Library *library, text request) { return dup("{\"changed\":false}"); }
char *fenneza_library_set_song_text(Library *library, text request) { return dup("{\"changed\":false}"); }
char *fenneza_library_reline(Library *library, text request) { return dup("{\"changed\":false,\"skipped\":[]}"); }
char *fenneza_library_set_category(Library *library, text request) { return dup("{\"changed\":0,\"failed\":[]}"); }
char *fenneza_library_set_song_background(Library *library, text request) { return dup("{\"changed\":0}"); }
char *fenneza_library_arrange(Library *library, text request) { return dup("{\"changed\":false,\"undo\":0,\"redo\":0}"); }
char *fenneza_library_set_media_root(Library *library, text request) { return dup("{}"); }
char *fenneza_library_font_folder(Library *library, text change) { return dup("{}"); }
char *fenneza_library_duplicates(Library *library, text request) { return dup("{\"groups\":[]}"); }
char *fenneza_library_translation_sources(Library *library, text request) { return dup("{\"slides\":[]}"); }
char *fenneza_library_song_text(Library *library, text path) { return dup("{\"text\":\"\"}"); }
char *fenneza_library_template(Library *library, text id) { return dup("{}"); }
char *fenneza_library_broadcast_template(Library *library, text id) { return dup("{}"); }
char *fenneza_library_save_template(Library *library, text look) { return dup("[]"); }
char *fenneza_library_delete_template(Library *library, text id) { return dup("[]"); }
char *fenneza_library_slide_elements(Library *library, text request)
{
    return dup("{\"size\":[1920,1080],\"version\":\"\",\"templated\":false,\"elements\":[],\"notes\":null}");
}
char *fenneza_library_edit_slide(Library *library, text request) { return dup("{\"before\":{},\"version\":\"\"}"); }
char *fenneza_library_restore_slide(Library *library, text request) { return dup("{\"before\":{},\"version\":\"\"}"); }

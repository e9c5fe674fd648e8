/* A plain stand-in for the product's native engine (fenneza_engine, the Rust library), used so the
 * core runs and is tested on this machine; it is not the engine. It exports each function that
 * 002_FennezaCore/src/engine/host/Native.cs imports, with the same C signature, and answers plainly:
 * a fresh handle from each _new/_open, 0 (Native.Ok) from commands, the plainest JSON of the shape
 * its C# caller reads, blank frames. A store keeps what it was saved with, in its own file; the
 * song library keeps each song in its file and computes slides, look-ups and matches from what it is
 * given, and the Bible reads the file it opens (see their sections). The
 * licence check answers unlicensed with the watermark on; licence reading, machine coverage and
 * update signatures refuse; the remote server does not start. Strings returned are malloc'd UTF-8,
 * freed by fenneza_string_free. Build: cc -shared -fPIC -o libfenneza_engine.so fenneza_engine.c */
#define _GNU_SOURCE
#include <ctype.h>
#include <errno.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <dirent.h>
#include <sys/stat.h>

typedef const char *text;                       /* NUL-terminated UTF-8 from the host */
enum { DEPTH = 50 };                            /* the changes a song can undo */
typedef struct Song { char *path, *json, *undo[DEPTH], *redo[DEPTH]; int undos, redos; struct Song *next; } Song;
typedef struct { char *folder, *unreadable; Song *songs; } Library;  /* unreadable: quoted paths, comma-joined */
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

/* The items of a JSON array, each a copy, their count in *n; free_all frees them. */
static char **items(text array, int *n)
{
    char **list = NULL;
    *n = 0;
    for (text i = first(array), e; i && (e = span(i)); i = after(i)) {
        list = realloc(list, (size_t)(*n + 1) * sizeof *list);
        list[(*n)++] = fmt("%.*s", (int)(e - i), i);
    }
    return list;
}
static void free_all(char **list, int n) { for (int i = 0; i < n; i++) free(list[i]); free(list); }
static int count(text array) { int n = 0; for (text i = first(array); i; i = after(i)) n++; return n; }

/* Adds the JSON value item (freed) to the array being written in *list, "[" to begin with. */
static void add(char **list, char *item) { *list = cat(*list, cat(dup((*list)[1] ? "," : ""), item)); }
static char *joined(char **list, int n) { char *s = dup("["); for (int i = 0; i < n; i++) add(&s, dup(list[i])); return cat(s, dup("]")); }

/* Sets key of the JSON object *json to the JSON value value (freed). */
static void put(char **json, text key, char *value)
{
    int n = 0;
    text v = field(*json, key, &n), end = strrchr(*json, '}');
    char *s = v ? fmt("%.*s%s%s", (int)(v - *json), *json, value, v + n)
                : fmt("%.*s%s\"%s\":%s}", (int)(end - *json), *json, *ws(ws(*json) + 1) == '}' ? "" : ",", key, value);
    free(*json); free(value);
    *json = s;
}

/* The JSON value at key, null when absent; pick: an object of the values at the keys listed, up to NULL. */
static char *raw(text json, text key) { int n = 0; text v = field(json, key, &n); return v ? fmt("%.*s", n, v) : dup("null"); }
static char *pick(text json, ...)
{
    va_list a;
    char *o = dup("{");
    va_start(a, json);
    for (text k; (k = va_arg(a, text)); ) o = cat(o, cat(fmt("%s\"%s\":", o[1] ? "," : "", k), raw(json, k)));
    va_end(a);
    return cat(o, dup("}"));
}

/* Whether s holds every word of query, case aside (ASCII letters). */
static int matches(text s, text query)
{
    for (text w = ws(query), e; *w; w = ws(e)) {
        e = w + strcspn(w, " \t\r\n");
        char *word = fmt("%.*s", (int)(e - w), w);
        int found = strcasestr(s, word) != NULL;
        free(word);
        if (!found) return 0;
    }
    return 1;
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

Handle *fenneza_live_new(void) { return fresh(sizeof(Handle)); }
void fenneza_live_free(Handle *live) { free(live); }
char *fenneza_live_scene(Handle *live, text request) { return dup("{}"); }
char *fenneza_live_send(Handle *live, text command)
{
    return dup("{\"live\":null,\"words\":null,\"preview\":null,\"previewBlank\":false,\"previewMode\":false,"
               "\"cleared\":false,\"black\":false,\"locked\":false,\"showsLogo\":false,\"message\":null,"
               "\"look\":{\"background\":true,\"media\":true,\"words\":true,\"props\":true,\"message\":true,\"clock\":true,\"logo\":true},"
               "\"lockRefusals\":0,\"sends\":0,\"jumps\":0,\"takes\":0,\"showsClock\":false,\"stopwatchBanked\":0,"
               "\"messageStyle\":\"overlay\",\"autoOn\":false,\"autoSeconds\":8,\"autoLoops\":true,\"autoOff\":false,"
               "\"queue\":[],\"props\":[],\"captureBehind\":false}");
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
/* A plain-text lyric file's text (.txt, .text, .md, UTF-8); other documents are refused with the reason. */
char *fenneza_lyric_text(text path)
{
    text dot = strrchr(path, '.');
    if (!dot || (strcasecmp(dot, ".txt") && strcasecmp(dot, ".text") && strcasecmp(dot, ".md")))
        return fail("the stand-in engine reads only plain-text lyric files (.txt, .text, .md)");
    FILE *f = fopen(path, "rb");
    if (!f) return fail(strerror(errno));
    char *words = slurp(f);
    if (!strncmp(words, "\xEF\xBB\xBF", 3)) memmove(words, words + 3, strlen(words + 3) + 1);
    return words;
}
char *fenneza_rtf_text(text path) { return dup(""); }

/* Each text matches when it holds every word of the query, case aside. */
char *fenneza_text_matches(text request)
{
    int n = 0;
    char *query = text_at(request, "query"), *answer = dup("[");
    for (text i = first(field(request, "texts", &n)), e; i && (e = span(i)); i = after(i)) {
        char *t = unquote(i, (int)(e - i));
        add(&answer, dup(t && matches(t, query ? query : "") ? "true" : "false"));
        free(t);
    }
    free(query);
    return cat(dup("{\"matches\":"), cat(answer, dup("]}")));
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

/* ------------------------------------------------------------------ song library
 * A song is kept in its own file <songs folder>/<title>.fenneza, plain JSON of the shape that
 * fenneza_library_song answers less path, storedTitle and groups:
 * {"title","category","templateID","size":[1920,1080],"notes","slides":[slide],"arrangements":[],
 *  "copyright","timeline","transition"}, a slide {"id","group":0,"label","text","quickEdit","enabled",
 *  "hotKey","notes","translation","chords","transition","pictures","clip","background","audio","musicAction"}.
 * A new song's slides are its lyrics' stanzas (split at blank lines), a deck's one a picture; all
 * slides are one group. The library holds its folder's songs from its opening (refresh reads the
 * folder again); each change is written at once, and a change of the slides can be undone. */

static Song *find(Library *library, text path)
{
    Song *s = library->songs;
    while (s && strcmp(s->path, path ? path : "")) s = s->next;
    return s;
}

static void drop(Song *s)
{
    while (s->undos) free(s->undo[--s->undos]);
    while (s->redos) free(s->redo[--s->redos]);
    free(s->path); free(s->json); free(s);
}

/* Holds s in the library, in the order of the paths. */
static void hold(Library *library, Song *s)
{
    Song **at = &library->songs;
    while (*at && strcmp((*at)->path, s->path) < 0) at = &(*at)->next;
    s->next = *at;
    *at = s;
}

static void unhold(Library *library, Song *s)
{
    Song **at = &library->songs;
    while (*at != s) at = &(*at)->next;
    *at = s->next;
}

/* The song the request's "path" names; NULL, with the reason, when the library holds none. */
static Song *asked(Library *library, text request)
{
    char *path = text_at(request, "path");
    Song *s = find(library, path);
    free(path);
    return s ? s : fail("the library holds no song at that path");
}

/* Whether s is filed in the library's folder (a song written elsewhere, e.g. a Bible passage put up at once, is not listed). */
static int listed(Library *library, Song *s)
{
    size_t n = strlen(library->folder);
    return !strncmp(s->path, library->folder, n) && s->path[n] == '/';
}

static void push(char **stack, int *n, char *json)
{
    if (*n == DEPTH) { free(stack[0]); memmove(stack, stack + 1, (DEPTH - 1) * sizeof *stack); --*n; }
    stack[(*n)++] = json;
}

/* Keeps json (freed) as the song, in its file: 1 when it changed, 0 when not, -1 when it cannot be written. */
static int update(Song *s, char *json, int undoable)
{
    if (!strcmp(s->json, json)) { free(json); return 0; }
    if (!spill(s->path, json)) { free(json); return -1; }
    if (undoable) {
        push(s->undo, &s->undos, s->json);
        while (s->redos) free(s->redo[--s->redos]);
    } else free(s->json);
    s->json = json;
    return 1;
}

/* One step back (or forward) in the song's changes. */
static int step(Song *s, int forward)
{
    char **from = forward ? s->redo : s->undo, **to = forward ? s->undo : s->redo;
    int *taken = forward ? &s->redos : &s->undos, *given = forward ? &s->undos : &s->redos;
    if (!*taken || !spill(s->path, from[*taken - 1])) return 0;
    push(to, given, s->json);
    s->json = from[--*taken];
    return 1;
}

static char *changed(int change) { return change < 0 ? fail(strerror(errno)) : fmt("{\"changed\":%s}", change ? "true" : "false"); }

/* The song with key set to value (freed), kept as update keeps it. */
static int set(Song *s, text key, char *value, int undoable)
{
    char *json = dup(s->json);
    put(&json, key, value);
    return update(s, json, undoable);
}

/* The song's slides given back to it as its new slides (freed). */
static int reslide(Song *s, char **slides, int n)
{
    int change = set(s, "slides", joined(slides, n), 1);
    free_all(slides, n);
    return change;
}

static char *slide(int id, text words)
{
    char *q = quote(words);
    char *s = fmt("{\"id\":\"%d\",\"group\":0,\"label\":\"\",\"text\":%s,\"quickEdit\":true,\"enabled\":true,\"hotKey\":\"\","
                  "\"notes\":\"\",\"translation\":\"\",\"chords\":\"\",\"transition\":\"\",\"pictures\":0,\"clip\":null,"
                  "\"background\":null,\"audio\":\"\",\"musicAction\":null}", id, q);
    free(q);
    return s;
}

/* A slide's picture or video: whether its file is there, its kind by the name's ending. */
static char *cue(text path, text fit)
{
    struct stat st;
    text dot = strrchr(path, '.');
    char *q = quote(path), *f = quote(fit ? fit : "");
    char *s = fmt("{\"path\":%s,\"exists\":%s,\"kind\":\"%s\",\"muted\":false,\"volume\":1,\"end\":\"\",\"fit\":%s}", q,
                  stat(path, &st) ? "false" : "true", dot && strcasestr(".mp4.mov.m4v.avi.mkv.webm.wmv", dot) ? "video" : "image", f);
    free(q); free(f);
    return s;
}

/* A copy of a slide under a new id. */
static char *renumbered(text slide, int id) { char *s = dup(slide); put(&s, "id", fmt("\"%d\"", id)); return s; }
static char *retexted(text slide, text words) { char *s = dup(slide); put(&s, "text", quote(words)); return s; }

static int next_id(char **slides, int n)
{
    int id = 0;
    for (int i = 0; i < n; i++) { char *s = text_at(slides[i], "id"); if (s && atoi(s) > id) id = atoi(s); free(s); }
    return id + 1;
}

/* The stanzas of words, split at blank lines, as slides numbered from id. */
static char *stanzas(text words, int id)
{
    char *list = dup("["), *stanza = dup("");
    for (text p = words, e; ; p = e + 1) {
        e = strchrnul(p, '\n');
        int blank = strspn(p, " \t\r") >= (size_t)(e - p);
        if (!blank) stanza = cat(stanza, fmt("%s%.*s", *stanza ? "\n" : "", (int)(e - p), p));
        if ((blank || !*e) && *stanza) { add(&list, slide(id++, stanza)); free(stanza); stanza = dup(""); }
        if (!*e) break;
    }
    free(stanza);
    return cat(list, dup("]"));
}

/* The song's words: its slides' texts, a blank line between them. */
static char *lyrics(text json)
{
    int n = 0;
    char *all = dup("");
    for (text i = first(field(json, "slides", &n)); i; i = after(i)) {
        char *t = text_at(i, "text");
        if (t && *ws(t)) all = cat(all, fmt("%s%s", *all ? "\n\n" : "", t));
        free(t);
    }
    return all;
}

/* <folder>/<title>.fenneza, or <title> <k>.fenneza past the first, a file name's forbidden marks made "_". */
static char *named(text folder, text title, int k)
{
    char *path = k == 1 ? fmt("%s/%s.fenneza", folder, title) : fmt("%s/%s %d.fenneza", folder, title, k);
    for (char *c = path + strlen(folder) + 1; *c; c++) if (strchr("/\\:*?\"<>|", *c)) *c = '_';
    return path;
}

/* The first such name no song or file takes. */
static char *free_name(Library *library, text folder, text title)
{
    struct stat st;
    char *path = named(folder, title, 1);
    for (int k = 2; find(library, path) || !stat(path, &st); k++) { free(path); path = named(folder, title, k); }
    return path;
}

/* Writes a new song of the request's title, category and template with these slides (freed), in folder
 * (the library's when NULL), and answers its path. */
static char *file_song(Library *library, text request, char *slides, text folder)
{
    int t = 0, c = 0, m = 0;
    char *title = text_at(request, "title");
    if (!title || !*ws(title)) { free(title); free(slides); return fail("a song needs a title"); }
    text named = str(request, "title", &t), category = str(request, "category", &c), look = str(request, "template", &m);
    Song *s = fresh(sizeof *s);
    if (folder) mkdir(folder, 0777);
    s->path = free_name(library, folder ? folder : library->folder, title);
    s->json = fmt("{\"title\":%.*s,\"category\":%.*s,\"templateID\":%.*s,\"size\":[1920,1080],\"notes\":\"\",\"slides\":%s,"
                  "\"arrangements\":[],\"copyright\":null,\"timeline\":null,\"transition\":null}", t, named, c, category, m, look, slides);
    free(title); free(slides);
    if (!spill(s->path, s->json)) { int e = errno; drop(s); return fail(strerror(e)); }
    hold(library, s);
    char *q = quote(s->path), *answer = fmt("{\"path\":%s}", q);
    free(q);
    return answer;
}

/* Reads the folder again: songs whose file is gone go, new and changed files come in. Whether anything changed. */
static int scan(Library *library)
{
    struct stat st;
    int differs = 0, n = 0;
    for (Song *s = library->songs, *next; s; s = next) {
        next = s->next;
        if (stat(s->path, &st)) { unhold(library, s); drop(s); differs = 1; }
    }
    free(library->unreadable);
    library->unreadable = dup("");
    DIR *d = opendir(library->folder);
    for (struct dirent *e; d && (e = readdir(d)); ) {
        size_t length = strlen(e->d_name);
        if (length < 8 || strcmp(e->d_name + length - 8, ".fenneza")) continue;
        char *path = fmt("%s/%s", library->folder, e->d_name);
        FILE *f = fopen(path, "rb");
        char *json = f ? slurp(f) : NULL;
        text slides = json && *ws(json) == '{' ? field(json, "slides", &n) : NULL;
        Song *s = find(library, path);
        if (!slides || *slides != '[') {
            char *q = quote(path);
            library->unreadable = cat(library->unreadable, fmt("%s%s", *library->unreadable ? "," : "", q));
            free(q); free(json); free(path);
        } else if (!s) {
            s = fresh(sizeof *s);
            s->path = path; s->json = json;
            hold(library, s);
            differs = 1;
        } else {
            if (strcmp(s->json, json)) {
                free(s->json); s->json = json; json = NULL;
                while (s->undos) free(s->undo[--s->undos]);
                while (s->redos) free(s->redo[--s->redos]);
                differs = 1;
            }
            free(json); free(path);
        }
    }
    if (d) closedir(d);
    return differs;
}

Library *fenneza_library_open(text config)
{
    int n = 0;
    text songs = field(config, "songs", &n);
    Library *library = fresh(sizeof *library);
    library->folder = songs ? unquote(songs, n) : NULL;
    if (!library->folder) library->folder = dup("");
    mkdir(library->folder, 0777);
    scan(library);
    return library;
}

void fenneza_library_free(Library *library)
{
    if (!library) return;
    for (Song *s = library->songs, *next; s; s = next) { next = s->next; drop(s); }
    free(library->folder); free(library->unreadable);
    free(library);
}

/* A title only makes one blank slide; "blank" none at all. */
char *fenneza_library_new_song(Library *library, text song)
{
    char *words = text_at(song, "lyrics"), *slides = true_at(song, "blank") ? dup("[]") : stanzas(words ? words : "", 1);
    if (!strcmp(slides, "[]") && !true_at(song, "blank")) { free(slides); slides = cat(dup("["), cat(slide(1, ""), dup("]"))); }
    free(words);
    return file_song(library, song, slides, NULL);
}

/* One slide a picture, its background, with the page's note. */
char *fenneza_library_new_deck(Library *library, text deck)
{
    int n = 0, k = 0, id = 1;
    char **notes = items(field(deck, "notes", &k), &n), *fit = text_at(deck, "fit"), *slides = dup("[");
    for (text i = first(field(deck, "pictures", &k)), e; i && (e = span(i)); i = after(i), id++) {
        char *picture = unquote(i, (int)(e - i)), *one = slide(id, "");
        put(&one, "pictures", dup("1"));
        put(&one, "background", cue(picture ? picture : "", fit));
        if (id <= n) put(&one, "notes", dup(notes[id - 1]));
        add(&slides, one);
        free(picture);
    }
    free_all(notes, n); free(fit);
    return file_song(library, deck, cat(slides, dup("]")), NULL);
}

char *fenneza_library_status(Library *library)
{
    int count = 0;
    for (Song *s = library->songs; s; s = s->next) count += listed(library, s);
    char *folder = quote(library->folder);
    char *answer = fmt("{\"folder\":%s,\"songs\":%d,\"templates\":0,\"problems\":[],\"unreadable\":[%s]}", folder, count, library->unreadable);
    free(folder);
    return answer;
}

/* The folder's songs holding every word of the query in their title or words, in the category when one is given. */
char *fenneza_library_songs(Library *library, text query)
{
    int n = 0, m = 0, t = 0, c = 0;
    char *words = text_at(query, "query"), *songs = dup("["), *kinds = dup("[");
    text category = field(query, "category", &m);
    if (category && *category != '"') category = NULL;
    for (Song *s = library->songs; s; s = s->next) {
        text title = str(s->json, "title", &t), kind = str(s->json, "category", &c);
        char *name = unquote(title, t), *all = cat(fmt("%s\n", name), lyrics(s->json)), *token = fmt("%.*s", c, kind);
        int slides = 0, pictures = 0, worded = 0;
        for (text i = first(field(s->json, "slides", &n)); i; i = after(i), slides++) {
            char *said = text_at(i, "text");
            pictures += (int)number_at(i, "pictures", 0);
            worded |= said && *ws(said);
            free(said);
        }
        if (listed(library, s) && c > 2 && !strstr(kinds, token)) add(&kinds, dup(token));
        if (listed(library, s) && matches(all, words ? words : "") && (!category || (c == m && !strncmp(kind, category, (size_t)m)))) {
            char *path = quote(s->path);
            add(&songs, fmt("{\"path\":%s,\"title\":%.*s,\"documentTitle\":null,\"category\":%s,\"slides\":%d,\"pictures\":%d,"
                            "\"modified\":null,\"imageDeck\":%s}", path, t, title, token, slides, pictures, pictures && !worded ? "true" : "false"));
            free(path);
        }
        free(name); free(all); free(token);
    }
    char *answer = fmt("{\"songs\":%s],\"categories\":%s]}", songs, kinds);
    free(words); free(songs); free(kinds);
    return answer;
}

/* Blank when the path is unknown. */
char *fenneza_library_song(Library *library, text path)
{
    Song *s = find(library, path);
    text json = s ? s->json : "{\"title\":\"\",\"category\":\"\",\"templateID\":\"\",\"size\":[1920,1080],\"notes\":\"\",\"slides\":[],\"arrangements\":[]}";
    int n = 0, t = 0;
    text title = str(json, "title", &t);
    char *q = quote(path ? path : "");
    char *answer = fmt("{\"path\":%s,\"storedTitle\":%.*s,\"groups\":[{\"name\":\"\",\"color\":[0.5,0.5,0.5],\"first\":0,\"count\":%d}],%s",
                       q, t, title, count(field(json, "slides", &n)), ws(json) + 1);
    free(q);
    return answer;
}

/* The caller has moved the file away; what is left of it goes too. */
char *fenneza_library_forget(Library *library, text path)
{
    Song *s = find(library, path);
    if (s) { unhold(library, s); remove(s->path); drop(s); }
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

/* The file takes the new title's name beside the old one; the same name answers the same path. */
char *fenneza_library_rename(Library *library, text request)
{
    Song *s = asked(library, request);
    char *title = s ? text_at(request, "title") : NULL;
    if (!s || !title || !*ws(title)) { free(title); return s ? fail("a song needs a title") : NULL; }
    char *folder = fmt("%.*s", (int)(strrchr(s->path, '/') - s->path), s->path), *to = named(folder, title, 1);
    if (strcmp(to, s->path)) { free(to); to = free_name(library, folder, title); }
    if (strcmp(to, s->path) && rename(s->path, to)) { int e = errno; free(title); free(folder); free(to); return fail(strerror(e)); }
    unhold(library, s);
    free(s->path); s->path = to;
    hold(library, s);
    set(s, "title", quote(title), 0);
    char *q = quote(s->path), *answer = fmt("{\"path\":%s}", q);
    free(title); free(folder); free(q);
    return answer;
}
char *fenneza_library_import_presentation(Library *library, text import) { return echo(import, "path", "path", "\"\""); }
char *fenneza_library_styled_face(Library *library, text asked) { return echo(asked, "name", "name", "\"\""); }
char *fenneza_library_set_default_template(Library *library, text choice) { return echo(choice, "id", "default", "null"); }

char *fenneza_library_refresh(Library *library)
{
    int change = scan(library);
    return fmt("{\"changed\":%s,\"unreadable\":[%s]}", change ? "true" : "false", library->unreadable);
}
char *fenneza_library_templates(Library *library) { return dup("[]"); }
char *fenneza_library_fonts(Library *library) { return dup("{\"preferred\":[],\"others\":[]}"); }
char *fenneza_library_scene(Library *library, text path, uint32_t slide) { return dup("{\"scene\":{},\"problems\":[]}"); }
char *fenneza_library_template_preview(Library *library, text request) { return dup("{\"scene\":{},\"problems\":[]}"); }

/* The song the request names and its slides; NULL, with the reason, when the slide at key is not one of them. */
static char **slides_at(Library *library, text request, text key, Song **s, int *n, int *at)
{
    int k = 0;
    *n = 0;
    *at = (int)number_at(request, key, -1);
    char **slides = (*s = asked(library, request)) ? items(field((*s)->json, "slides", &k), n) : NULL;
    if (*s && (*at < 0 || *at >= *n)) { free_all(slides, *n); return fail("the song has no such slide"); }
    return slides;
}

char *fenneza_library_set_lyric(Library *library, text edit)
{
    Song *s; int n, at;
    char **slides = slides_at(library, edit, "slide", &s, &n, &at);
    if (!slides) return NULL;
    put(&slides[at], "text", raw(edit, "text"));
    return changed(reslide(s, slides, n));
}

/* The song's own template, its "templateID" read back. */
char *fenneza_library_set_template(Library *library, text choice)
{
    Song *s = asked(library, choice);
    int m = 0;
    text look = str(choice, "template", &m);
    return s ? changed(set(s, "templateID", fmt("%.*s", m, look), 0)) : NULL;
}

char *fenneza_library_bake_slides(Library *library, text request) { return dup("{\"changed\":false}"); }

/* Only the fields given change. */
char *fenneza_library_set_slide(Library *library, text request)
{
    static const char *keys[] = { "label", "hotKey", "transition", "audio", "musicAction" };
    Song *s; int n, at, k = 0;
    char **slides = slides_at(library, request, "slide", &s, &n, &at);
    if (!slides) return NULL;
    for (size_t i = 0; i < sizeof keys / sizeof *keys; i++)
        if (field(request, keys[i], &k)) put(&slides[at], keys[i], raw(request, keys[i]));
    char *background = text_at(request, "background"), *fit = text_at(request, "backgroundFit");
    if (true_at(request, "clearBackground")) put(&slides[at], "background", dup("null"));
    if (background) put(&slides[at], "background", cue(background, fit));
    free(background); free(fit);
    return changed(reslide(s, slides, n));
}

/* The slide keeps the words before the cut; a new one after it takes the rest. */
char *fenneza_library_split_slide(Library *library, text request)
{
    Song *s; int n, at;
    char **slides = slides_at(library, request, "slide", &s, &n, &at), *rest = slides ? text_at(request, "after") : NULL;
    if (!slides) return NULL;
    int id = next_id(slides, n);
    put(&slides[at], "text", raw(request, "before"));
    slides = realloc(slides, (size_t)(n + 1) * sizeof *slides);
    memmove(slides + at + 2, slides + at + 1, (size_t)(n - at - 1) * sizeof *slides);
    slides[at + 1] = slide(id, rest ? rest : "");
    free(rest);
    return changed(reslide(s, slides, n + 1));
}

/* The earlier slide takes the next one's lines after its own. */
char *fenneza_library_join_slides(Library *library, text request)
{
    Song *s; int n, at;
    char **slides = slides_at(library, request, "earlier", &s, &n, &at);
    if (!slides) return NULL;
    if (at + 1 >= n) { free_all(slides, n); return changed(0); }
    char *a = text_at(slides[at], "text"), *b = text_at(slides[at + 1], "text");
    char *both = fmt("%s%s%s", a ? a : "", a && *a && b && *b ? "\n" : "", b ? b : "");
    put(&slides[at], "text", quote(both));
    free(slides[at + 1]);
    memmove(slides + at + 1, slides + at + 2, (size_t)(n - at - 2) * sizeof *slides);
    free(a); free(b); free(both);
    return changed(reslide(s, slides, n - 1));
}

/* The slides' field ("translation" or "chords") set from the texts, by slide id. */
char *fenneza_library_set_slide_texts(Library *library, text request)
{
    Song *s = asked(library, request);
    int n = 0, k = 0;
    char *name = s ? text_at(request, "field") : NULL;
    if (!s) return NULL;
    char **slides = items(field(s->json, "slides", &k), &n);
    text texts = field(request, "texts", &k);
    for (int i = 0; i < n && name && texts; i++) {
        char *id = text_at(slides[i], "id");
        if (id && field(texts, id, &k)) put(&slides[i], name, raw(texts, id));
        free(id);
    }
    free(name);
    return changed(reslide(s, slides, n));
}

static char *keep_on_song(Library *library, text request, text key, char *value)
{
    Song *s = asked(library, request);
    if (!s) { free(value); return NULL; }
    return changed(set(s, key, value, 0));
}

char *fenneza_library_set_timeline(Library *library, text request) { return keep_on_song(library, request, "timeline", raw(request, "timeline")); }
char *fenneza_library_set_transition(Library *library, text request)
{
    return keep_on_song(library, request, "transition", pick(request, "style", "seconds", NULL));
}
char *fenneza_library_set_copyright(Library *library, text request)
{
    return keep_on_song(library, request, "copyright", pick(request, "author", "copyrightYear", "publisher", "songNumber", NULL));
}

/* The song's slides become the new words' stanzas. */
char *fenneza_library_set_song_text(Library *library, text request)
{
    Song *s = asked(library, request);
    char *words = s ? text_at(request, "text") : NULL;
    if (!s) return NULL;
    int change = set(s, "slides", stanzas(words ? words : "", 1), 1);
    free(words);
    return changed(change);
}

/* The slide asked (every one when "whole") broken into slides of so many lines. */
char *fenneza_library_reline(Library *library, text request)
{
    Song *s = asked(library, request);
    int n = 0, k = 0, per = (int)number_at(request, "lines", 0), one = (int)number_at(request, "slide", -1), whole = true_at(request, "whole");
    if (!s) return NULL;
    char **slides = items(field(s->json, "slides", &k), &n), *list = dup("[");
    int id = next_id(slides, n);
    for (int i = 0; i < n; i++) {
        char *words = text_at(slides[i], "text"), *chunk = dup("");
        int lines = 0, firsts = 1;
        for (text p = words, e; per > 0 && (whole || i == one) && p; p = *e ? e + 1 : NULL) {
            e = strchrnul(p, '\n');
            chunk = cat(chunk, fmt("%s%.*s", lines++ ? "\n" : "", (int)(e - p), p));
            if (lines < per && *e) continue;
            add(&list, firsts ? retexted(slides[i], chunk) : slide(id++, chunk));
            free(chunk); chunk = dup("");
            lines = firsts = 0;
        }
        if (firsts) add(&list, dup(slides[i]));
        free(words); free(chunk);
    }
    free_all(slides, n);
    int change = set(s, "slides", cat(list, dup("]")), 1);
    return change < 0 ? fail(strerror(errno)) : fmt("{\"changed\":%s,\"skipped\":[]}", change ? "true" : "false");
}

/* How many were filed; the songs the library does not hold come back by their file's name. */
char *fenneza_library_set_category(Library *library, text request)
{
    int n = 0, m = 0, filed = 0;
    text category = str(request, "category", &m);
    char *failed = dup("[");
    for (text i = first(field(request, "paths", &n)), e; i && (e = span(i)); i = after(i)) {
        char *path = unquote(i, (int)(e - i));
        Song *s = find(library, path);
        if (s && set(s, "category", fmt("%.*s", m, category), 0) >= 0) filed++;
        else {
            char *name = dup(path && strrchr(path, '/') ? strrchr(path, '/') + 1 : path), *dot = strrchr(name, '.');
            if (dot) *dot = 0;
            add(&failed, quote(name));
            free(name);
        }
        free(path);
    }
    char *answer = fmt("{\"changed\":%d,\"failed\":%s]}", filed, failed);
    free(failed);
    return answer;
}

/* How many slides changed their background. */
char *fenneza_library_set_song_background(Library *library, text request)
{
    Song *s = asked(library, request);
    int n = 0, k = 0, placed = 0;
    if (!s) return NULL;
    char **slides = items(field(s->json, "slides", &k), &n), *background = text_at(request, "background"), *fit = text_at(request, "backgroundFit");
    for (int i = 0; i < n; i++) {
        char *now = raw(slides[i], "background"), *then = background ? cue(background, fit) : dup("null");
        placed += strcmp(now, then) != 0;
        put(&slides[i], "background", then);
        free(now);
    }
    free(background); free(fit);
    return reslide(s, slides, n) < 0 ? fail(strerror(errno)) : fmt("{\"changed\":%d}", placed);
}

/* move, delete (never the last slide), duplicate, paste, add_after and copy work on the slides, all of
 * group 0; undo and redo step through the slides' changes; history only tells their depths. */
char *fenneza_library_arrange(Library *library, text request)
{
    Song *s = asked(library, request);
    if (!s) return NULL;
    int n = 0, m = 0, k = 0, picked = 0, last = -1, change = 0;
    char *op = text_at(request, "op"), *copied = NULL, **slides = items(field(s->json, "slides", &k), &n);
    char **pasted = items(field(request, "pasted", &k), &m), *mark = calloc((size_t)n + 1, 1);
    for (text i = first(field(request, "slides", &k)); i; i = after(i)) {
        long j = strtol(i, NULL, 10);
        if (j >= 0 && j < n && !mark[j]) { mark[j] = 1; picked++; last = j > last ? (int)j : last; }
    }
    int at = (int)number_at(request, "at", 0), one = (int)number_at(request, "slide", -1), id = next_id(slides, n);
    int placed = number_at(request, "group", 0) == 0 && at >= 0 && at <= n;
    text o = op ? op : "";
    int moving = !strcmp(o, "move") && picked && placed, deleting = !strcmp(o, "delete") && picked && picked < n;
    int copying = !strcmp(o, "duplicate") && picked, pasting = !strcmp(o, "paste") && m && placed;
    int adding = !strcmp(o, "add_after") && one >= 0 && one < n;
    if (!strcmp(o, "undo") || !strcmp(o, "redo")) change = step(s, *o == 'r');
    else if (!strcmp(o, "copy")) {
        copied = dup("[");
        for (int i = 0; i < n; i++) if (mark[i]) add(&copied, dup(slides[i]));
        copied = cat(copied, dup("]"));
    } else if (moving || deleting || copying || pasting || adding) {
        char *list = dup("[");
        for (int i = 0; i <= n; i++) {
            for (int j = 0; moving && i == at && j < n; j++) if (mark[j]) add(&list, dup(slides[j]));
            for (int j = 0; pasting && i == at && j < m; j++) add(&list, renumbered(pasted[j], id++));
            if (i < n && !(mark[i] && (moving || deleting))) add(&list, dup(slides[i]));
            for (int j = 0; copying && i == last && j < n; j++) if (mark[j]) add(&list, renumbered(slides[j], id++));
            if (adding && i == one) add(&list, slide(id++, ""));
        }
        change = set(s, "slides", cat(list, dup("]")), 1);
    }
    free_all(slides, n); free_all(pasted, m); free(mark); free(op);
    if (change < 0) { free(copied); return fail(strerror(errno)); }
    char *answer = fmt("{\"changed\":%s,\"undo\":%d,\"redo\":%d%s%s}", change ? "true" : "false", s->undos, s->redos,
                       copied ? ",\"slides\":" : "", copied ? copied : "");
    free(copied);
    return answer;
}

char *fenneza_library_set_media_root(Library *library, text request) { return dup("{}"); }
char *fenneza_library_font_folder(Library *library, text change) { return dup("{}"); }

/* A title with its spaces gone and its letters small, to tell songs of one title. */
static char *folded(text json)
{
    char *t = text_at(json, "title"), *o = t;
    for (char *c = t; c && *c; c++) if (!isspace((unsigned char)*c)) *o++ = (char)tolower((unsigned char)*c);
    if (o) *o = 0;
    return t;
}

/* The folder's songs of one title, spaces and case aside; a pair "a|b" ignored keeps b out of a's group. */
char *fenneza_library_duplicates(Library *library, text request)
{
    char *groups = dup("[");
    for (Song *s = library->songs; s; s = s->next) {
        char *key = folded(s->json), *paths = dup("[");
        int seen = !listed(library, s) || !key, same = 0;
        for (Song *t = library->songs; t != s && !seen; t = t->next) { char *k = folded(t->json); seen = listed(library, t) && k && !strcmp(k, key); free(k); }
        for (Song *t = s; t && !seen; t = t->next) {
            char *k = folded(t->json), *pair = fmt("%s|%s", s->path, t->path);
            if (listed(library, t) && k && !strcmp(k, key) && (t == s || !holds(request, "ignored", pair))) { add(&paths, quote(t->path)); same++; }
            free(k); free(pair);
        }
        if (same > 1) add(&groups, fmt("{\"paths\":%s],\"reason\":\"제목이 같음\"}", paths));
        free(key); free(paths);
    }
    return cat(dup("{\"groups\":"), cat(groups, dup("]}")));
}

/* Each slide with words, by its id. */
char *fenneza_library_translation_sources(Library *library, text request)
{
    Song *s = asked(library, request);
    int n = 0;
    char *list = dup("[");
    if (!s) { free(list); return NULL; }
    for (text i = first(field(s->json, "slides", &n)); i; i = after(i)) {
        char *said = text_at(i, "text");
        if (said && *ws(said)) add(&list, pick(i, "id", "text", NULL));
        free(said);
    }
    return cat(dup("{\"slides\":"), cat(list, dup("]}")));
}

char *fenneza_library_song_text(Library *library, text path)
{
    Song *s = find(library, path);
    if (!s) return fail("the library holds no song at that path");
    char *words = lyrics(s->json), *q = quote(words), *answer = fmt("{\"text\":%s}", q);
    free(words); free(q);
    return answer;
}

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

/* ------------------------------------------------------------------ Bible
 * The Bible file is plain JSON: {"attribution":"…","books":[{"name":"요한복음","abbreviation":"요",
 * "chapters":[["1:1's words","1:2's words",…],…]},…]}; a book is its index in "books", from 0.
 * A reference is "<name or abbreviation> <chapter>[:<verse>][-[<chapter>:]<verse>]", 장 and 절 may
 * follow the numbers ("요한복음 3장 16절"); a chapter alone is all of it. A passage's song has one
 * slide a verse, filed under the category 성경; its preview counts one page a verse. Spoken
 * references are those a text names by a book's full name, in the Bible opened last. */

typedef struct { char *name, *abbreviation; text chapters; } Book;
typedef struct { char *json, *attribution; Book *books; int count; } Bible;
typedef struct { int book, chapter, verse, end_chapter, end_verse; text end; } Place;   /* verse 0: none */

static Bible *heard;                            /* the Bible last opened */
static pthread_mutex_t heard_lock = PTHREAD_MUTEX_INITIALIZER;

void fenneza_bible_free(Bible *bible)
{
    if (!bible) return;
    pthread_mutex_lock(&heard_lock);
    if (heard == bible) heard = NULL;
    pthread_mutex_unlock(&heard_lock);
    for (int i = 0; i < bible->count; i++) { free(bible->books[i].name); free(bible->books[i].abbreviation); }
    free(bible->books); free(bible->json); free(bible->attribution); free(bible);
}

Bible *fenneza_bible_open(text path)
{
    int n = 0;
    FILE *f = fopen(path ? path : "", "rb");
    if (!f) return fail(strerror(errno));
    Bible *bible = fresh(sizeof *bible);
    bible->json = slurp(f);
    text books = *ws(bible->json) == '{' ? field(bible->json, "books", &n) : NULL;
    for (text i = first(books); i; i = after(i), bible->count++) {
        bible->books = realloc(bible->books, (size_t)(bible->count + 1) * sizeof *bible->books);
        Book *b = &bible->books[bible->count];
        b->name = text_at(i, "name");
        b->abbreviation = text_at(i, "abbreviation");
        b->chapters = field(i, "chapters", &n);
        if (!b->name || !b->abbreviation || !b->chapters || *b->chapters != '[') { bible->count++; books = NULL; break; }
    }
    if (!books || !bible->count) {
        fenneza_bible_free(bible);
        return fail("not a Bible file: {\"books\":[{\"name\",\"abbreviation\",\"chapters\":[[verse,…],…]}]} expected");
    }
    bible->attribution = raw(bible->json, "attribution");
    pthread_mutex_lock(&heard_lock);
    heard = bible;
    pthread_mutex_unlock(&heard_lock);
    return bible;
}

char *fenneza_bible_books(Bible *bible)
{
    char *books = dup("[");
    for (int i = 0; i < bible->count; i++) {
        char *name = quote(bible->books[i].name), *abbreviation = quote(bible->books[i].abbreviation);
        add(&books, fmt("{\"name\":%s,\"abbreviation\":%s,\"chapters\":%d}", name, abbreviation, count(bible->books[i].chapters)));
        free(name); free(abbreviation);
    }
    return cat(dup("{\"books\":"), cat(books, dup("]}")));
}

static text after_word(text p, text word) { p = ws(p); return !strncmp(p, word, strlen(word)) ? ws(p + strlen(word)) : p; }

/* The place a reference at r names: the longest book name (or abbreviation) it starts with, then the numbers. */
static int place(Bible *bible, text r, int names_only, Place *at)
{
    size_t longest = 0;
    char *e;
    at->book = -1;
    for (int i = 0; i < bible->count; i++)
        for (int k = 0; k < 2 - names_only; k++) {
            text name = k ? bible->books[i].abbreviation : bible->books[i].name;
            size_t n = strlen(name);
            if (n > longest && !strncmp(r, name, n) && (r[n] == ' ' || isdigit((unsigned char)r[n]))) { at->book = i; longest = n; }
        }
    text p = ws(r + longest);
    if (at->book < 0 || !isdigit((unsigned char)*p)) return 0;
    at->chapter = at->end_chapter = (int)strtol(p, &e, 10);
    at->verse = at->end_verse = 0;
    p = after_word(e, "장");
    if (*p == ':' || isdigit((unsigned char)*p)) { at->verse = at->end_verse = (int)strtol(p + (*p == ':'), &e, 10); p = after_word(e, "절"); }
    if ((*p == '-' || *p == '~') && isdigit((unsigned char)*ws(p + 1))) {
        int n = (int)strtol(ws(p + 1), &e, 10);
        if (*e == ':') { at->end_chapter = n; at->end_verse = (int)strtol(e + 1, &e, 10); }
        else if (at->verse) at->end_verse = n;
        else at->end_chapter = n;
        p = after_word(after_word(e, "장"), "절");
    }
    at->end = p;
    return 1;
}

/* The verses of a place as VerseInfo, or (context) every verse of its chapters; their count in *n. */
static char *verses(Bible *bible, Place *at, int context, int *n)
{
    Book *b = &bible->books[at->book];
    char *list = dup("[");
    int c = 0;
    *n = 0;
    for (text chapter = first(b->chapters); chapter; chapter = after(chapter)) {
        int v = 0;
        if (++c < at->chapter || c > at->end_chapter) continue;
        for (text i = first(chapter), e; i && (e = span(i)); i = after(i)) {
            if (++v, !context && ((c == at->chapter && v < at->verse) || (c == at->end_chapter && at->end_verse && v > at->end_verse))) continue;
            char *shorter = fmt("%s %d:%d", b->abbreviation, c, v), *q = quote(shorter);
            add(&list, fmt("{\"book\":%d,\"chapter\":%d,\"number\":%d,\"lastNumber\":%d,\"short\":%s,\"label\":\"%d:%d\",\"text\":%.*s}",
                           at->book, c, v, v, q, c, v, (int)(e - i), i));
            free(shorter); free(q);
            ++*n;
        }
    }
    return cat(list, dup("]"));
}

/* "요한복음 3:16-18" */
static char *label(Bible *bible, Place *at)
{
    char *s = fmt("%s %d", bible->books[at->book].name, at->chapter);
    if (at->verse) s = cat(s, fmt(":%d", at->verse));
    if (at->end_chapter != at->chapter) s = cat(s, at->verse ? fmt("-%d:%d", at->end_chapter, at->end_verse) : fmt("-%d", at->end_chapter));
    else if (at->end_verse != at->verse) s = cat(s, fmt("-%d", at->end_verse));
    return s;
}

/* The whole reference read, or NULL with the reason. */
static Bible *reference(Bible *bible, text r, Place *at)
{
    return place(bible, ws(r ? r : ""), 0, at) && !*ws(at->end) ? bible : fail("not a Bible reference");
}

char *fenneza_bible_lookup(Bible *bible, text r)
{
    Place at;
    int n = 0, m = 0;
    if (!reference(bible, r, &at)) return NULL;
    char *found = verses(bible, &at, 0, &n), *around = verses(bible, &at, 1, &m), *name = label(bible, &at), *q = quote(name);
    /* %.0d writes nothing for 0: a verse left out is null */
    char *answer = fmt("{\"book\":%d,\"chapter\":%d,\"verse\":%s%.0d,\"endChapter\":%d,\"endVerse\":%s%.0d,\"label\":%s,"
                       "\"verses\":%s,\"context\":%s,\"attribution\":%s,\"slides\":%d}", at.book, at.chapter,
                       at.verse ? "" : "null", at.verse, at.end_chapter, at.end_verse ? "" : "null", at.end_verse, q,
                       found, around, bible->attribution, n);
    free(found); free(around); free(name); free(q);
    return answer;
}

/* Every verse holding the query's words, the first limit of them listed. */
char *fenneza_bible_search(Bible *bible, text request)
{
    int total = 0, limit = (int)number_at(request, "limit", 100);
    char *query = text_at(request, "query"), *list = dup("[");
    for (int b = 0; b < bible->count && query && *ws(query); b++) {
        int c = 0;
        for (text chapter = first(bible->books[b].chapters); chapter; chapter = after(chapter)) {
            Place at = { b, ++c, 0, 0, 0, NULL };
            at.end_chapter = c;
            int v = 0, n = 0;
            for (text i = first(chapter), e; i && (e = span(i)); i = after(i)) {
                char *words = unquote(i, (int)(e - i));
                ++v;
                if (words && matches(words, query) && total++ < limit) {
                    at.verse = at.end_verse = v;
                    char *one = verses(bible, &at, 0, &n);
                    add(&list, fmt("%.*s", (int)strlen(one) - 2, one + 1));
                    free(one);
                }
                free(words);
            }
        }
    }
    free(query);
    char *answer = fmt("{\"verses\":%s],\"total\":%d}", list, total);
    free(list);
    return answer;
}

/* The passage's verses as slides, its short reference their label (and their last line, showsReference). */
char *fenneza_bible_song(Bible *bible, Library *library, text request)
{
    Place at;
    int n = 0, k = 0, id = 1;
    char *r = text_at(request, "reference"), *folder = text_at(request, "scratch");
    if (!reference(bible, r, &at)) { free(r); free(folder); return NULL; }
    char *found = verses(bible, &at, 0, &n), *slides = dup("["), *name = label(bible, &at), *title = quote(name);
    for (text i = first(found); i; i = after(i)) {
        char *words = text_at(i, "text"), *shorter = text_at(i, "short");
        char *said = true_at(request, "showsReference") ? fmt("%s\n%s", words, shorter) : dup(words), *one = slide(id++, said);
        put(&one, "label", quote(shorter));
        add(&slides, one);
        free(words); free(shorter); free(said);
    }
    text look = str(request, "template", &k);
    char *song = fmt("{\"title\":%s,\"category\":\"성경\",\"template\":%.*s}", title, k, look), *answer = NULL;
    if (n) answer = file_song(library, song, cat(slides, dup("]")), folder);
    else { free(slides); fail("the passage has no verses"); }
    free(r); free(folder); free(found); free(name); free(title); free(song);
    return answer;
}

/* One page a verse; the page asked, within them. */
char *fenneza_bible_preview(Bible *bible, Library *library, text request)
{
    Place at;
    int n = 0;
    char *r = text_at(request, "reference");
    Bible *known = reference(bible, r, &at);
    free(r);
    if (!known) return NULL;
    free(verses(bible, &at, 0, &n));
    int page = (int)number_at(request, "page", 0);
    return n ? fmt("{\"count\":%d,\"page\":%d,\"scene\":{}}", n, page < 0 ? 0 : page < n ? page : n - 1) : fail("the passage has no verses");
}

/* The references a text names, each by its label, in the order they come. */
char *fenneza_bible_spoken(text words)
{
    Place at;
    char *found = dup("[");
    pthread_mutex_lock(&heard_lock);
    for (text p = words; heard && p && *p; ) {
        if (place(heard, p, 1, &at)) {
            char *name = label(heard, &at), *q = quote(name);
            add(&found, fmt("{\"label\":%s}", q));
            free(name); free(q);
            p = at.end;
        } else do p++; while ((*p & 0xC0) == 0x80);
    }
    pthread_mutex_unlock(&heard_lock);
    return cat(dup("{\"references\":"), cat(found, dup("]}")));
}

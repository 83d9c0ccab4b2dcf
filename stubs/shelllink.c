/* Stand-in for the Windows shell's ShellLink COM class, built as libole32.so so that Mono's
 * CoCreateInstance lookup finds it on LD_LIBRARY_PATH. It serves IShellLinkW (slot order as
 * declared in src/windows_setup.cs) and IPersistFile; Save writes the path, working folder and
 * icon to the named file as plain UTF-8 lines. Other slots answer E_NOTIMPL. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_FAIL ((HRESULT)0x80004005)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define LINK_SLOTS 21
#define FILE_SLOTS 9

typedef struct Link {
    void **link_vtbl;   /* IShellLinkW and IUnknown */
    void **file_vtbl;   /* IPersistFile */
    int refs;
    char *path, *work, *icon;
} Link;

static const GUID CLSID_ShellLink = {0x00021401, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IUnknown = {0x00000000, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IShellLinkW = {0x000214F9, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IPersistFile = {0x0000010B, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static void *link_vtbl[LINK_SLOTS], *file_vtbl[FILE_SLOTS];

static Link *from_file(void *self) { return (Link *)((void **)self - 1); }

/* UTF-16 to UTF-8, surrogate pairs included. */
static char *utf8(const WCHAR *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return out;
}

static void keep(char **field, const WCHAR *value) { free(*field); *field = value ? utf8(value) : NULL; }

static HRESULT query(Link *l, const GUID *iid, void **out)
{
    if (!memcmp(iid, &IID_IUnknown, sizeof(GUID)) || !memcmp(iid, &IID_IShellLinkW, sizeof(GUID))) *out = &l->link_vtbl;
    else if (!memcmp(iid, &IID_IPersistFile, sizeof(GUID))) *out = &l->file_vtbl;
    else { *out = NULL; return E_NOINTERFACE; }
    l->refs++;
    return S_OK;
}

static uint32_t release(Link *l)
{
    if (--l->refs) return l->refs;
    free(l->path); free(l->work); free(l->icon); free(l);
    return 0;
}

static HRESULT link_query(Link *l, const GUID *iid, void **out) { return query(l, iid, out); }
static uint32_t link_addref(Link *l) { return ++l->refs; }
static uint32_t link_release(Link *l) { return release(l); }
static HRESULT set_work(Link *l, const WCHAR *v) { keep(&l->work, v); return S_OK; }
static HRESULT set_icon(Link *l, const WCHAR *v, int index) { (void)index; keep(&l->icon, v); return S_OK; }
static HRESULT set_path(Link *l, const WCHAR *v) { keep(&l->path, v); return S_OK; }
static HRESULT file_query(void *f, const GUID *iid, void **out) { return query(from_file(f), iid, out); }
static uint32_t file_addref(void *f) { return ++from_file(f)->refs; }
static uint32_t file_release(void *f) { return release(from_file(f)); }

static HRESULT file_save(void *f, const WCHAR *name, int remember)
{
    (void)remember;
    Link *l = from_file(f);
    char *target = utf8(name);
    FILE *out = fopen(target, "w");
    free(target);
    if (!out) return E_FAIL;
    fprintf(out, "%s\n%s\n%s\n", l->path ? l->path : "", l->work ? l->work : "", l->icon ? l->icon : "");
    return fclose(out) ? E_FAIL : S_OK;
}

static HRESULT not_implemented(void) { return E_NOTIMPL; }

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    (void)outer; (void)context;
    *out = NULL;
    if (memcmp(clsid, &CLSID_ShellLink, sizeof(GUID))) return REGDB_E_CLASSNOTREG;
    for (int i = 0; i < LINK_SLOTS; i++) link_vtbl[i] = (void *)not_implemented;
    for (int i = 0; i < FILE_SLOTS; i++) file_vtbl[i] = (void *)not_implemented;
    link_vtbl[0] = (void *)link_query; link_vtbl[1] = (void *)link_addref; link_vtbl[2] = (void *)link_release;
    link_vtbl[9] = (void *)set_work; link_vtbl[17] = (void *)set_icon; link_vtbl[20] = (void *)set_path;
    file_vtbl[0] = (void *)file_query; file_vtbl[1] = (void *)file_addref; file_vtbl[2] = (void *)file_release;
    file_vtbl[6] = (void *)file_save;
    Link *l = calloc(1, sizeof(Link));
    l->link_vtbl = link_vtbl;
    l->file_vtbl = file_vtbl;
    HRESULT hr = query(l, iid, out);
    if (hr) free(l);
    return hr;
}

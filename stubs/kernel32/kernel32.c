/* Stand-in for two functions of Windows' kernel32.dll, the INI-file calls that Configuration
   imports: GetPrivateProfileStringA (UTF-8 char* arguments here) and WritePrivateProfileString
   (the Unicode form: UTF-16 arguments). Nothing else of kernel32. Files are read and written as
   UTF-8. Section and key names match without regard to case; spaces around names and '=' are
   trimmed. .NET on Linux loads it for "kernel32.dll" as libkernel32.dll.so:
   gcc -shared -fPIC -O2 -o <dir of Utilities.dll>/libkernel32.dll.so kernel32.c */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef unsigned short u16;

/* The whole file, NUL-ended, or NULL when it can't be read; *len gets its size. */
static char *load(const char *path, long *len)
{
    FILE *f = fopen(path, "rb");
    char *buf = NULL;
    if (f && fseek(f, 0, SEEK_END) == 0 && (*len = ftell(f)) >= 0 && (buf = malloc(*len + 1))) {
        rewind(f);
        buf[*len = (long)fread(buf, 1, *len, f)] = 0;
    }
    if (f) fclose(f);
    return buf;
}

/* Drops white space (and a line's '\r') from both ends of [*s, *e). */
static void trim(const char **s, const char **e)
{
    while (*s < *e && isspace((unsigned char)**s)) ++*s;
    while (*e > *s && isspace((unsigned char)(*e)[-1])) --*e;
}

static int same(const char *s, const char *e, const char *name)
{
    return (size_t)(e - s) == strlen(name) && strncasecmp(s, name, e - s) == 0;
}

/* Where key of [section] is in buf: sec = just past the section's last non-blank line (NULL when
   there is no such section), line..lend = the key's line without its line break, val..vend = its
   value. Returns 1 when the key is found. Lines starting with ';' are comments. */
struct hit { const char *sec, *line, *lend, *val, *vend; };

static int find(const char *buf, const char *end, const char *section, const char *key, struct hit *h)
{
    int in = 0;
    memset(h, 0, sizeof *h);
    for (const char *p = buf; p < end; ) {
        const char *s = p, *e = memchr(p, '\n', end - p), *eq, *ls = p, *le;
        if (!e) e = end;
        p = e < end ? e + 1 : end;
        le = e > s && e[-1] == '\r' ? e - 1 : e;
        trim(&s, &e);
        if (s == e) continue;
        if (*s == '[') {
            const char *ns = s + 1, *ne = memchr(ns, ']', e - ns);
            if (in) return 0;
            if (ne) trim(&ns, &ne), in = same(ns, ne, section);
            if (in) h->sec = p;
            continue;
        }
        if (!in) continue;
        h->sec = p;
        if (*s == ';' || !(eq = memchr(s, '=', e - s))) continue;
        h->val = eq + 1, h->vend = e;
        trim(&h->val, &h->vend);
        h->line = ls, h->lend = le;
        trim(&s, &eq);
        if (same(s, eq, key)) return 1;
    }
    return 0;
}

/* A malloc'd UTF-8 copy of a UTF-16 string. */
static char *utf8(const u16 *w)
{
    size_t n = 0;
    while (w[n]) n++;
    unsigned char *s = malloc(n * 3 + 1), *o = s;
    for (size_t i = 0; i < n; i++) {
        unsigned c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        int k = c < 0x80 ? 0 : c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
        *o++ = k ? (0xFF00 >> (k + 1)) | (c >> 6 * k) : c; /* lead: 0xC0, 0xE0 or 0xF0 mark */
        while (k--) *o++ = 0x80 | ((c >> 6 * k) & 63);
    }
    *o = 0;
    return (char *)s;
}

/* Copies the value (or def when the file, section or key is missing) into out, cut to size-1
   bytes (not inside a UTF-8 character) and NUL-ended; returns the length copied. */
int GetPrivateProfileStringA(const char *section, const char *key, const char *def, char *out,
                             int size, const char *file)
{
    long len = 0;
    char *buf = section && key && file ? load(file, &len) : NULL;
    struct hit h;
    const char *v = def ? def : "";
    size_t n = strlen(v);
    if (buf && find(buf, buf + len, section, key, &h)) v = h.val, n = h.vend - h.val;
    if (size <= 0) n = 0;
    else if (n > (size_t)size - 1) {
        n = size - 1;
        while (n > 0 && (v[n] & 0xC0) == 0x80) n--;
    }
    if (size > 0) memcpy(out, v, n), out[n] = 0;
    free(buf);
    return (int)n;
}

/* Sets key=value in [section]: replaces the key's line, else adds it at the section's end, else
   adds the section at the file's end; creates a missing file. Other lines stay as they were.
   Returns nonzero on success, 0 when the file can't be written (or an argument is NULL: the
   Windows forms that delete a key or section are not supported). */
int WritePrivateProfileString(const u16 *section, const u16 *key, const u16 *value, const u16 *file)
{
    if (!section || !key || !value || !file) return 0;
    char *sec = utf8(section), *k = utf8(key), *v = utf8(value), *path = utf8(file);
    long len = 0;
    char *buf = load(path, &len);
    if (!buf) buf = calloc(1, 1), len = 0;
    const char *end = buf + len, *nl = strstr(buf, "\r\n") ? "\r\n" : "\n";
    struct hit h;
    int found = find(buf, end, sec, k, &h), ok = 0;
    const char *cut = found ? h.line : h.sec ? h.sec : end, *rest = found ? h.lend : cut;
    FILE *f = fopen(path, "wb");
    if (f) {
        fwrite(buf, 1, cut - buf, f);
        if (!found && cut > buf && cut[-1] != '\n') fputs(nl, f);
        if (!h.sec) fprintf(f, "[%s]%s", sec, nl);
        fprintf(f, "%s=%s%s", k, v, found ? "" : nl);
        fwrite(rest, 1, end - rest, f);
        ok = fclose(f) == 0;
    }
    free(buf), free(sec), free(k), free(v), free(path);
    return ok;
}

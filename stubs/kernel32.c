/* Stand-in for the two INI calls of Windows' kernel32 that Form1 makes, built as libkernel32.so
   beside the exe, where Mono looks for [DllImport("kernel32")]. It keeps Windows' rules: a
   backslash separates folders, sections and keys match whatever their case, a missing key gives
   the default, the value is cut to fit the buffer, and writing adds or replaces the key, making
   the section or the file when they are not there. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* Reads the whole file, or gives an empty text when it is not there. */
static char *readfile(const char *file, char *path, long *n)
{
    FILE *f;
    char *buf, *p;
    snprintf(path, 4096, "%s", file);
    for (p = path; *p; p++)
        if (*p == '\\') *p = '/';
    *n = 0;
    f = fopen(path, "rb");
    if (!f) return calloc(1, 1);
    fseek(f, 0, SEEK_END);
    *n = ftell(f);
    rewind(f);
    buf = malloc(*n + 1);
    *n = fread(buf, 1, *n, f);
    buf[*n] = 0;
    fclose(f);
    return buf;
}

/* Whether s to e, blanks trimmed, is want, case ignored. */
static int same(const char *s, const char *e, const char *want)
{
    while (s < e && isspace((unsigned char)*s)) s++;
    while (e > s && isspace((unsigned char)e[-1])) e--;
    return (size_t)(e - s) == strlen(want) && strncasecmp(s, want, e - s) == 0;
}

/* Gives the start of the key's value, *at and *end bounding its line. A missing key gives NULL,
   *at then where it would be added: after the last line of the section, or NULL without one. */
static const char *find(const char *buf, const char *section, const char *key, const char **at, const char **end)
{
    const char *p, *e, *s, *c;
    int in = 0;
    *at = NULL;
    for (p = buf; *p; p = e) {
        e = strchr(p, '\n');
        e = e ? e + 1 : p + strlen(p);
        for (s = p; s < e && isspace((unsigned char)*s); s++);
        if (*s == '[') {
            c = memchr(s, ']', e - s);
            in = c && same(s + 1, c, section);
            if (in) *at = e;
        } else if (in && s < e) {
            c = memchr(s, '=', e - s);
            if (c && same(s, c, key)) {
                *at = p;
                *end = e;
                return c + 1;
            }
            *at = e;
        }
    }
    return NULL;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *ret, int size, const char *file)
{
    char path[4096];
    long n;
    char *buf = readfile(file, path, &n);
    const char *at, *end, *v = find(buf, section, key, &at, &end);
    int len;
    if (!v) {
        v = def ? def : "";
        end = v + strlen(v);
    }
    while (v < end && isspace((unsigned char)*v)) v++;
    while (end > v && isspace((unsigned char)end[-1])) end--;
    len = end - v < size - 1 ? end - v : size - 1;
    memcpy(ret, v, len);
    ret[len] = 0;
    free(buf);
    return len;
}

long long WritePrivateProfileString(const char *section, const char *key, const char *val, const char *file)
{
    char path[4096];
    long n;
    char *buf = readfile(file, path, &n);
    const char *at, *end;
    int insection;
    FILE *f;
    if (!find(buf, section, key, &at, &end)) end = at;
    insection = at != NULL;
    if (!at) at = end = buf + n;
    f = fopen(path, "wb");
    if (!f) {
        free(buf);
        return 0;
    }
    fwrite(buf, 1, at - buf, f);
    if (at > buf && at[-1] != '\n') fputs("\r\n", f);
    if (!insection) fprintf(f, "[%s]\r\n", section);
    fprintf(f, "%s=%s\r\n", key, val);
    fputs(end, f);
    fclose(f);
    free(buf);
    return 1;
}

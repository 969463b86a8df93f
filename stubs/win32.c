/*
 * Стенд Windows API для запуска лаунчера под Mono (не Windows): только те функции
 * kernel32.dll и user32.dll, которые импортирует лаунчер. Подключается через dllmap
 * в DestinyOnline.exe.config; на Windows не собирается и не используется.
 * GetPrivateProfileStringW читает INI по-настоящему; оконные функции — заглушки
 * оконного менеджера, возвращают успех. Строки приходят в UTF-16 (CharSet.Unicode).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

typedef uint16_t wchar16;

/* UTF-16 -> UTF-8, результат освобождает вызывающий */
static char *to_utf8(const wchar16 *s)
{
    size_t n = 0;
    if (!s) return NULL;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = 0xC0 | (c >> 6); *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | (c >> 12); *o++ = 0x80 | ((c >> 6) & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | (c >> 18); *o++ = 0x80 | ((c >> 12) & 0x3F); *o++ = 0x80 | ((c >> 6) & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return out;
}

/* UTF-8 -> UTF-16 в буфер из size знаков; копирует не больше size-1, возвращает их число */
static int copy_utf16(const char *s, wchar16 *ret, int size)
{
    const unsigned char *p = (const unsigned char *)s;
    int n = 0;
    if (size <= 0) return 0;
    while (*p && n < size - 1) {
        uint32_t c = *p++;
        if (c >= 0xF0 && p[0] && p[1] && p[2]) { c = ((c & 7) << 18) | ((p[0] & 0x3F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F); p += 3; }
        else if (c >= 0xE0 && p[0] && p[1]) { c = ((c & 15) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = ((c & 31) << 6) | (p[0] & 0x3F); p += 1; }
        if (c >= 0x10000) {
            if (n + 2 > size - 1) break;
            c -= 0x10000;
            ret[n++] = 0xD800 + (c >> 10);
            ret[n++] = 0xDC00 + (c & 0x3FF);
        }
        else ret[n++] = (wchar16)c;
    }
    ret[n] = 0;
    return n;
}

static char *trim(char *s)
{
    char *e;
    while (*s && isspace((unsigned char)*s)) s++;
    e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

/* значение ключа из секции (без учёта регистра) или NULL */
static char *ini_lookup(const char *file, const char *section, const char *key)
{
    char line[4096], *found = NULL;
    int in = 0;
    FILE *f = fopen(file, "rb");
    if (!f) return NULL;
    while (!found && fgets(line, sizeof line, f)) {
        char *s = line, *eq;
        if (!strncmp(s, "\xEF\xBB\xBF", 3)) s += 3;
        s = trim(s);
        if (*s == ';' || *s == '#' || !*s) continue;
        if (*s == '[') {
            char *end = strchr(s, ']');
            if (end) *end = 0;
            in = !strcasecmp(trim(s + 1), section);
            continue;
        }
        if (!in || !(eq = strchr(s, '='))) continue;
        *eq = 0;
        if (!strcasecmp(trim(s), key)) found = strdup(trim(eq + 1));
    }
    fclose(f);
    return found;
}

int GetPrivateProfileStringW(const wchar16 *section, const wchar16 *key, const wchar16 *def,
                             wchar16 *ret, int size, const wchar16 *file)
{
    char *s = to_utf8(section), *k = to_utf8(key), *d = to_utf8(def), *fn = to_utf8(file);
    char *v = (s && k && fn) ? ini_lookup(fn, s, k) : NULL;
    int n = copy_utf16(v ? v : d ? trim(d) : "", ret, size);
    free(s); free(k); free(d); free(fn); free(v);
    return n;
}

/* одно и то же имя — один и тот же номер сообщения, от 0xC000 */
static wchar16 *names[256];
static int name_count;

unsigned int RegisterWindowMessageW(const wchar16 *name)
{
    int i;
    size_t len = 0;
    if (!name) return 0;
    for (i = 0; i < name_count; i++) {
        const wchar16 *a = names[i], *b = name;
        while (*a && *a == *b) { a++; b++; }
        if (*a == *b) return 0xC000 + i;
    }
    if (name_count == 256) return 0;
    while (name[len]) len++;
    names[name_count] = malloc((len + 1) * sizeof(wchar16));
    memcpy(names[name_count], name, (len + 1) * sizeof(wchar16));
    return 0xC000 + name_count++;
}

/* окна здесь ведёт Mono: эти вызовы ничего не меняют и сообщают успех */
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *hwnd, int msg, intptr_t w, intptr_t l) { return 0; }
int PostMessage(void *hwnd, int msg, intptr_t w, intptr_t l) { return 1; }
int SetForegroundWindow(void *hwnd) { return 1; }

/*
 * Stand-in for the few kernel32 and advapi32 calls the libraries make, which Linux does not have.
 * Mono maps the DLL names to this library through the <assembly>.dll.config files beside the
 * assemblies that import them.
 *
 * kernel32: GetPrivateProfileStringW and WritePrivateProfileStringW read and write real INI files
 * (a null key deletes the section, a null value deletes the key); GetCurrentProcess, CloseHandle.
 * advapi32: the privilege calls succeed for the restore and backup privileges, as they do for an
 * administrator. RegLoadKey and RegUnLoadKey are a plain stand-in for hive loading: a profile's hive
 * is kept in the folder "<NTUser.dat>.hive" beside the file, and loading links that folder into
 * Mono's registry as HKEY_USERS\<subkey> (Mono keeps each key as a folder, named in lower case), so
 * settings written to the loaded user land in that profile; unloading removes the link.
 *
 * Build: gcc -shared -fPIC -o libwin32.so win32.c
 */
#include <ctype.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t wchar16;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_PARAMETER 87
#define ERROR_ALREADY_EXISTS 183
#define HKEY_USERS 0x80000003u

/* UTF-16 to a new UTF-8 string; NULL stays NULL. */
static char *to_utf8(const wchar16 *text)
{
    if (!text) return NULL;
    size_t length = 0;
    while (text[length]) length++;
    char *out = malloc(length * 3 + 1), *p = out;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length) {
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        }
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | (c >> 6); *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | (c >> 12); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | (c >> 18); *p++ = 0x80 | ((c >> 12) & 0x3F); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

/* UTF-8 into a UTF-16 buffer of size units; returns the units written, less the terminator. */
static int to_utf16(const char *text, wchar16 *buffer, int size)
{
    int n = 0;
    const unsigned char *s = (const unsigned char *)text;
    if (size <= 0) return 0;
    while (*s && n < size - 1) {
        uint32_t c = *s++;
        if (c >= 0xF0) { c = ((c & 0x07) << 18) | ((s[0] & 0x3F) << 12) | ((s[1] & 0x3F) << 6) | (s[2] & 0x3F); s += 3; }
        else if (c >= 0xE0) { c = ((c & 0x0F) << 12) | ((s[0] & 0x3F) << 6) | (s[1] & 0x3F); s += 2; }
        else if (c >= 0xC0) { c = ((c & 0x1F) << 6) | (s[0] & 0x3F); s += 1; }
        if (c >= 0x10000) {
            if (n + 2 > size - 1) break;
            c -= 0x10000;
            buffer[n++] = 0xD800 + (c >> 10);
            buffer[n++] = 0xDC00 + (c & 0x3FF);
        } else {
            buffer[n++] = (wchar16)c;
        }
    }
    buffer[n] = 0;
    return n;
}

/* A Windows-style path (\data\lawwin.ini) as a local one. */
static void local_path(char *path)
{
    for (char *p = path; *p; p++) if (*p == '\\') *p = '/';
}

static char *trim(char *text)
{
    while (isspace((unsigned char)*text)) text++;
    char *end = text + strlen(text);
    while (end > text && isspace((unsigned char)end[-1])) *--end = 0;
    return text;
}

typedef struct { char **lines; int count; } ini_file;

static ini_file ini_read(const char *path)
{
    ini_file ini = { NULL, 0 };
    FILE *file = fopen(path, "rb");
    if (!file) return ini;
    char line[4096];
    while (fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        ini.lines = realloc(ini.lines, sizeof(char *) * (ini.count + 1));
        ini.lines[ini.count++] = strdup(line);
    }
    fclose(file);
    return ini;
}

static int ini_write(const char *path, ini_file *ini)
{
    FILE *file = fopen(path, "wb");
    if (!file) return 0;
    for (int i = 0; i < ini->count; i++) fprintf(file, "%s\r\n", ini->lines[i]);
    fclose(file);
    return 1;
}

static void ini_free(ini_file *ini)
{
    for (int i = 0; i < ini->count; i++) free(ini->lines[i]);
    free(ini->lines);
}

/* The section name on a "[name]" line, in a static buffer, or NULL. */
static const char *section_of(const char *line)
{
    static char name[1024];
    char copy[4096];
    strncpy(copy, line, sizeof copy - 1);
    copy[sizeof copy - 1] = 0;
    char *text = trim(copy);
    size_t length = strlen(text);
    if (length < 2 || text[0] != '[' || text[length - 1] != ']') return NULL;
    text[length - 1] = 0;
    strncpy(name, trim(text + 1), sizeof name - 1);
    name[sizeof name - 1] = 0;
    return name;
}

/* Whether the line sets the key; *value points into the line's copy in the buffer given. */
static int key_of(const char *line, const char *key, char *buffer, size_t size, char **value)
{
    strncpy(buffer, line, size - 1);
    buffer[size - 1] = 0;
    char *equals = strchr(buffer, '=');
    if (!equals || buffer[0] == ';') return 0;
    *equals = 0;
    if (strcasecmp(trim(buffer), key) != 0) return 0;
    *value = trim(equals + 1);
    return 1;
}

/* The lines of the section: first is its header, end is one past its last line; -1 if absent. */
static int find_section(ini_file *ini, const char *section, int *end)
{
    for (int i = 0; i < ini->count; i++) {
        const char *name = section_of(ini->lines[i]);
        if (name && strcasecmp(name, section) == 0) {
            int j = i + 1;
            while (j < ini->count && !section_of(ini->lines[j])) j++;
            *end = j;
            return i;
        }
    }
    return -1;
}

int GetPrivateProfileStringW(const wchar16 *section, const wchar16 *key, const wchar16 *defaultValue,
                             wchar16 *returned, int size, const wchar16 *fileName)
{
    char *path = to_utf8(fileName), *sectionText = to_utf8(section), *keyText = to_utf8(key);
    char *defaultText = to_utf8(defaultValue);
    char *found = NULL, buffer[4096], *value;
    local_path(path);
    ini_file ini = ini_read(path);
    int end;
    int start = sectionText && keyText ? find_section(&ini, sectionText, &end) : -1;
    for (int i = start + 1; start >= 0 && i < end && !found; i++) {
        if (key_of(ini.lines[i], keyText, buffer, sizeof buffer, &value)) {
            size_t length = strlen(value);
            if (length >= 2 && (value[0] == '"' || value[0] == '\'') && value[length - 1] == value[0]) {
                value[length - 1] = 0;
                value++;
            }
            found = strdup(value);
        }
    }
    int copied = to_utf16(found ? found : (defaultText ? defaultText : ""), returned, size);
    ini_free(&ini);
    free(found); free(path); free(sectionText); free(keyText); free(defaultText);
    return copied;
}

int64_t WritePrivateProfileStringW(const wchar16 *section, const wchar16 *key, const wchar16 *value, const wchar16 *fileName)
{
    char *path = to_utf8(fileName), *sectionText = to_utf8(section), *keyText = to_utf8(key), *valueText = to_utf8(value);
    char buffer[4096], *old;
    int result = 0;
    local_path(path);
    if (!sectionText) goto done;

    ini_file ini = ini_read(path);
    int end, start = find_section(&ini, sectionText, &end);
    if (!keyText) {
        /* A null key deletes the whole section. */
        if (start >= 0) {
            for (int i = start; i < end; i++) free(ini.lines[i]);
            memmove(ini.lines + start, ini.lines + end, sizeof(char *) * (ini.count - end));
            ini.count -= end - start;
        }
    } else {
        int at = -1;
        for (int i = start + 1; start >= 0 && i < end && at < 0; i++) {
            if (key_of(ini.lines[i], keyText, buffer, sizeof buffer, &old)) at = i;
        }
        char *line = NULL;
        if (valueText) {
            line = malloc(strlen(keyText) + strlen(valueText) + 2);
            sprintf(line, "%s=%s", keyText, valueText);
        }
        if (at >= 0 && line) {
            free(ini.lines[at]);
            ini.lines[at] = line;
        } else if (at >= 0) {
            /* A null value deletes the key. */
            free(ini.lines[at]);
            memmove(ini.lines + at, ini.lines + at + 1, sizeof(char *) * (ini.count - at - 1));
            ini.count--;
        } else if (line) {
            if (start < 0) {
                ini.lines = realloc(ini.lines, sizeof(char *) * (ini.count + 1));
                ini.lines[ini.count] = malloc(strlen(sectionText) + 3);
                sprintf(ini.lines[ini.count], "[%s]", sectionText);
                end = ++ini.count;
            }
            /* After the section's last non-blank line. */
            int insert = end;
            while (insert > 0 && insert - 1 > start && start >= 0 && trim(strcpy(buffer, ini.lines[insert - 1]))[0] == 0) insert--;
            ini.lines = realloc(ini.lines, sizeof(char *) * (ini.count + 1));
            memmove(ini.lines + insert + 1, ini.lines + insert, sizeof(char *) * (ini.count - insert));
            ini.lines[insert] = line;
            ini.count++;
        }
    }
    result = ini_write(path, &ini);
    ini_free(&ini);
done:
    free(path); free(sectionText); free(keyText); free(valueText);
    return result;
}

/* The process token; a token handle is its address, as wide as a pointer like a real handle. */
static int process_token;

intptr_t GetCurrentProcess(void)
{
    return -1;
}

typedef struct { int LowPart; int HighPart; } LUID;

/* TOKEN_PRIVILEGES holding one LUID_AND_ATTRIBUTES entry: the count comes first. */
typedef struct { int PrivilegeCount; LUID Luid; int Attributes; } TOKEN_PRIVILEGES;

static int known_privilege(LUID luid)
{
    return luid.HighPart == 0 && (luid.LowPart == 17 || luid.LowPart == 18);
}

int LookupPrivilegeValue(const char *systemName, const char *name, LUID *luid)
{
    if (!name) return 0;
    luid->HighPart = 0;
    luid->LowPart = strcmp(name, "SeRestorePrivilege") == 0 ? 18 : strcmp(name, "SeBackupPrivilege") == 0 ? 17 : 0;
    return known_privilege(*luid);
}

int OpenProcessToken(intptr_t process, int access, intptr_t *token)
{
    if (process != -1) return 0;
    *token = (intptr_t)&process_token;
    return 1;
}

int AdjustTokenPrivileges(intptr_t token, int disableAll, TOKEN_PRIVILEGES *newState, int bufferLength, int previousState, int returnLength)
{
    return token == (intptr_t)&process_token && newState && newState->PrivilegeCount == 1 && known_privilege(newState->Luid);
}

int CloseHandle(intptr_t handle)
{
    return handle == (intptr_t)&process_token;
}

/* The folder Mono keeps HKEY_USERS\<subkey> in. */
static void users_key_path(const char *subkey, char *path, size_t size)
{
    const char *root = getenv("MONO_REGISTRY_PATH");
    snprintf(path, size, "%s/Users/", root ? root : "/etc/mono/registry");
    size_t length = strlen(path);
    for (const char *p = subkey; *p && length < size - 1; p++) path[length++] = (char)tolower((unsigned char)*p);
    path[length] = 0;
}

int RegLoadKey(unsigned int key, const char *subkey, const char *file)
{
    char hive[4096], link[4096];
    if (key != HKEY_USERS || !subkey || !file) return ERROR_INVALID_PARAMETER;
    snprintf(hive, sizeof hive, "%s", file);
    local_path(hive);
    if (access(hive, F_OK) != 0) return ERROR_FILE_NOT_FOUND;
    strncat(hive, ".hive", sizeof hive - strlen(hive) - 1);
    mkdir(hive, 0755);

    users_key_path(subkey, link, sizeof link);
    struct stat info;
    if (lstat(link, &info) == 0) return ERROR_ALREADY_EXISTS;
    char parent[4096];
    snprintf(parent, sizeof parent, "%s", link);
    *strrchr(parent, '/') = 0;
    mkdir(parent, 0755);
    return symlink(hive, link) == 0 ? 0 : ERROR_ACCESS_DENIED;
}

int RegUnLoadKey(unsigned int key, const char *subkey)
{
    char link[4096];
    if (key != HKEY_USERS || !subkey) return ERROR_INVALID_PARAMETER;
    users_key_path(subkey, link, sizeof link);
    struct stat info;
    if (lstat(link, &info) != 0) return ERROR_FILE_NOT_FOUND;
    /* Only a loaded hive can be unloaded, not a key of the registry itself. */
    if (!S_ISLNK(info.st_mode)) return ERROR_ACCESS_DENIED;
    return unlink(link) == 0 ? 0 : ERROR_ACCESS_DENIED;
}

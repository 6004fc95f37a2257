/* Stand-in for the registry calls of advapi32.dll, which Linux does not have: only
 * RegOpenKeyExW, RegQueryValueExW and RegCloseKey. A key is a folder, its handle an open
 * descriptor of that folder, and a value a file (its text, a trailing line break dropped) in it,
 * under the folder named by REGISTRY_ROOT, e.g.
 * $REGISTRY_ROOT/HKEY_LOCAL_MACHINE/Software/Microsoft/ExchangeServer/Pickup/path.
 * Every key is missing when REGISTRY_ROOT is unset. */
#include <fcntl.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_MORE_DATA 234
#define REG_SZ 1
#define HKEY_CURRENT_USER 0x80000001u
#define HKEY_LOCAL_MACHINE 0x80000002u

/* Converts between UTF-16 and UTF-8; returns the bytes written */
static size_t convert(const char *to, const char *from, char *in, size_t inSize, char *out, size_t outSize)
{
    iconv_t cd = iconv_open(to, from);
    char *start = out;
    iconv(cd, &in, &inSize, &out, &outSize);
    iconv_close(cd);
    return out - start;
}

static size_t length16(const uint16_t *text)
{
    size_t n = 0;
    while (text != NULL && text[n] != 0)
        n++;
    return n;
}

/* Appends a UTF-16 name to a path, its backslashes turned to slashes */
static char *append(const char *path, const uint16_t *name)
{
    size_t n = length16(name), used = strlen(path);
    char *result = calloc(used + 2 + n * 4, 1);
    strcpy(result, path);
    result[used++] = '/';
    convert("UTF-8", "UTF-16LE", (char *)name, n * 2, result + used, n * 4);
    for (char *c = result + used; *c; c++)
        if (*c == '\\')
            *c = '/';
    return result;
}

int32_t RegOpenKeyExW(uintptr_t hKey, const uint16_t *subKey, uint32_t options, int32_t sam, uintptr_t *phkResult)
{
    const char *root = getenv("REGISTRY_ROOT");
    char base[4096];
    if (root == NULL || (hKey != HKEY_CURRENT_USER && hKey != HKEY_LOCAL_MACHINE))
        return ERROR_FILE_NOT_FOUND;
    snprintf(base, sizeof base, "%s/%s", root, hKey == HKEY_CURRENT_USER ? "HKEY_CURRENT_USER" : "HKEY_LOCAL_MACHINE");

    char *path = append(base, subKey);
    int folder = open(path, O_RDONLY | O_DIRECTORY);
    free(path);
    if (folder < 0)
        return ERROR_FILE_NOT_FOUND;
    *phkResult = (uintptr_t)folder;
    return ERROR_SUCCESS;
}

int32_t RegCloseKey(uintptr_t hKey)
{
    return close((int)hKey) == 0 ? ERROR_SUCCESS : ERROR_INVALID_HANDLE;
}

int32_t RegQueryValueExW(uintptr_t hKey, const uint16_t *valueName, int32_t reserved, uint32_t *type, uint16_t *data, int32_t *cbData)
{
    char *path = append(".", valueName);
    int descriptor = openat((int)hKey, path, O_RDONLY);
    free(path);
    if (descriptor < 0)
        return ERROR_FILE_NOT_FOUND;
    FILE *file = fdopen(descriptor, "rb");

    char text[65536];
    size_t n = fread(text, 1, sizeof text, file);
    fclose(file);
    if (n > 0 && text[n - 1] == '\n')
        n--;
    if (n > 0 && text[n - 1] == '\r')
        n--;

    uint16_t value[65537];
    size_t bytes = convert("UTF-16LE", "UTF-8", text, n, (char *)value, sizeof value - 2);
    value[bytes / 2] = 0;
    int32_t needed = (int32_t)bytes + 2;
    *type = REG_SZ;
    int32_t room = *cbData;
    *cbData = needed;
    if (room < needed)
        return ERROR_MORE_DATA;
    memcpy(data, value, needed);
    return ERROR_SUCCESS;
}

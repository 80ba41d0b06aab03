/*
 * Stand-in for the Windows driver store of setupapi.dll (SetupCopyOEMInf,
 * SetupUninstallOEMInf) and for kernel32's GetLastError, so that infcopy_vista
 * runs under Mono. The driver store is the folder $SystemRoot/INF, as on Windows.
 */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_FILE_EXISTS 80
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define SP_COPY_NOOVERWRITE 0x8

static __thread int last_error;

static int fail(int code)
{
    last_error = code;
    return 0;
}

/* reads a whole file; NULL when it can't be read */
static char *read_file(const char *path, long *size)
{
    FILE *f = fopen(path, "rb");
    char *data;
    if (f == NULL)
        return NULL;
    fseek(f, 0, SEEK_END);
    *size = ftell(f);
    rewind(f);
    data = malloc(*size + 1);
    if (data != NULL && fread(data, 1, *size, f) != (size_t)*size)
    {
        free(data);
        data = NULL;
    }
    fclose(f);
    return data;
}

int SetupCopyOEMInf(const char *source, const char *mediaLocation, int mediaType, int copyStyle,
                    char *destination, int destinationSize, int *requiredSize, char **component)
{
    const char *root = getenv("SystemRoot");
    char store[2048], path[2400];
    long size, other_size;
    char *data, *other;
    int n, found = -1;
    DIR *dir;
    struct dirent *entry;
    FILE *f;

    if (source == NULL || (data = read_file(source, &size)) == NULL)
        return fail(ERROR_FILE_NOT_FOUND);
    snprintf(store, sizeof store, "%s/INF", root ? root : "");
    if (root == NULL || (dir = opendir(store)) == NULL)
    {
        free(data);
        return fail(ERROR_PATH_NOT_FOUND);
    }
    /* a published oemN.inf with the same bytes is this package already */
    while (found < 0 && (entry = readdir(dir)) != NULL)
    {
        char tail[8];
        if (sscanf(entry->d_name, "oem%d%7s", &n, tail) != 2 || strcmp(tail, ".inf") != 0)
            continue;
        snprintf(path, sizeof path, "%s/%s", store, entry->d_name);
        if ((other = read_file(path, &other_size)) != NULL)
        {
            if (other_size == size && memcmp(other, data, size) == 0)
                found = n;
            free(other);
        }
    }
    closedir(dir);

    /* path names the package found; else it is copied to the lowest free oemN.inf */
    if (found < 0)
    {
        for (n = 0; snprintf(path, sizeof path, "%s/oem%d.inf", store, n), (f = fopen(path, "rb")) != NULL; n++)
            fclose(f);
        f = fopen(path, "wb");
        if (f == NULL || fwrite(data, 1, size, f) != (size_t)size)
        {
            if (f != NULL)
                fclose(f);
            free(data);
            return fail(ERROR_PATH_NOT_FOUND);
        }
        fclose(f);
    }
    free(data);

    if (requiredSize != NULL)
        *requiredSize = (int)strlen(path) + 1;
    if (destination != NULL)
    {
        if (destinationSize < (int)strlen(path) + 1)
            return fail(ERROR_INSUFFICIENT_BUFFER);
        strcpy(destination, path);
        if (component != NULL)
            *component = strrchr(destination, '/') + 1;
    }
    if (found >= 0 && (copyStyle & SP_COPY_NOOVERWRITE))
        return fail(ERROR_FILE_EXISTS);
    return 1;
}

int SetupUninstallOEMInf(const char *infName, int flags, void *reserved)
{
    const char *root = getenv("SystemRoot");
    char path[4096];

    if (infName == NULL)
        return fail(ERROR_INVALID_PARAMETER);
    snprintf(path, sizeof path, "%s/INF/%s", root ? root : "", infName);
    if (root == NULL || remove(path) != 0)
        return fail(ERROR_FILE_NOT_FOUND);
    return 1;
}

int GetLastError(void)
{
    return last_error;
}

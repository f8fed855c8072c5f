/* Stand-in for the printer maker's native SDK, C56Sdk.dll, and the printers it drives.
 * A printer is a subfolder of the folder named by the environment variable C56SDK_PRINTERS, and
 * its name is the subfolder's name. What is written or sent to it is appended to its file
 * "received", printed images to "printed"; what it sends back is read from its file "reply".
 * Timeouts are taken and not waited on. */
#include <dirent.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct
{
    char dir[PATH_MAX];
    long replyRead;
} Printer;

typedef struct
{
    struct dirent **names;
    int count;
    int next;
} Enumeration;

/* Writes the folder of printer name into dir; nonzero when that printer exists. */
static int find_printer(const char *name, char *dir)
{
    struct stat st;
    const char *root = getenv("C56SDK_PRINTERS");
    if (root == NULL || name == NULL || *name == '\0' || strchr(name, '/') != NULL
        || strcmp(name, ".") == 0 || strcmp(name, "..") == 0)
        return 0;
    snprintf(dir, PATH_MAX, "%s/%s", root, name);
    return stat(dir, &st) == 0 && S_ISDIR(st.st_mode);
}

static int is_printer_entry(const struct dirent *entry)
{
    char dir[PATH_MAX];
    return find_printer(entry->d_name, dir);
}

static int by_name(const struct dirent **a, const struct dirent **b)
{
    return strcmp((*a)->d_name, (*b)->d_name);
}

static FILE *open_in(Printer *p, const char *file, const char *mode)
{
    char path[PATH_MAX + 16];
    snprintf(path, sizeof path, "%s/%s", p->dir, file);
    return fopen(path, mode);
}

/* Appends the bytes of the file at path to the printer's file target; 0 when it can't be read. */
static int append_file(Printer *p, const char *target, const char *path)
{
    char buf[4096];
    size_t n;
    int ok;
    FILE *in = fopen(path, "rb");
    FILE *out;
    if (in == NULL)
        return 0;
    out = open_in(p, target, "ab");
    while (out != NULL && (n = fread(buf, 1, sizeof buf, in)) > 0)
        fwrite(buf, 1, n, out);
    ok = out != NULL && !ferror(in);
    fclose(in);
    if (out != NULL)
        fclose(out);
    return ok;
}

void *C56Sdk_PmStartEnumPrinter(void)
{
    Enumeration *e = calloc(1, sizeof *e);
    const char *root = getenv("C56SDK_PRINTERS");
    e->count = root == NULL ? 0 : scandir(root, &e->names, is_printer_entry, by_name);
    if (e->count < 0)
        e->count = 0;
    return e;
}

int C56Sdk_PmEnumPrinterName(Enumeration *e, char *buf, unsigned int n, int fReset)
{
    if (fReset)
        e->next = 0;
    if (e->next >= e->count)
        return 0;
    snprintf(buf, n, "%s", e->names[e->next++]->d_name);
    return 1;
}

void C56Sdk_PmEndEnumPrinter(Enumeration *e)
{
    int i;
    for (i = 0; i < e->count; i++)
        free(e->names[i]);
    free(e->names);
    free(e);
}

int C56Sdk_PmIsPrinterName(const char *name)
{
    char dir[PATH_MAX];
    return find_printer(name, dir);
}

void *C56Sdk_PioPrinterOpen(const char *name, unsigned int ms)
{
    Printer *p;
    char dir[PATH_MAX];
    if (!find_printer(name, dir))
        return NULL;
    p = calloc(1, sizeof *p);
    strcpy(p->dir, dir);
    return p;
}

int C56Sdk_PioPrinterClose(Printer *p)
{
    free(p);
    return 1;
}

unsigned int C56Sdk_PioPrinterWrite(Printer *p, const void *data, unsigned int n, unsigned int ms)
{
    size_t written = 0;
    FILE *f = open_in(p, "received", "ab");
    if (f != NULL)
    {
        written = fwrite(data, 1, n, f);
        fclose(f);
    }
    return written;
}

int C56Sdk_PioSendFile(Printer *p, const char *path, unsigned int ms)
{
    return append_file(p, "received", path);
}

int C56Sdk_PioPrintImage(Printer *p, const char *path, unsigned int ms)
{
    return append_file(p, "printed", path);
}

unsigned int C56Sdk_PioPrinterRead(Printer *p, void *buf, unsigned int n, unsigned int ms)
{
    size_t got = 0;
    FILE *f = open_in(p, "reply", "rb");
    if (f == NULL)
        return 0;
    if (fseek(f, p->replyRead, SEEK_SET) == 0)
        got = fread(buf, 1, n, f);
    fclose(f);
    p->replyRead += got;
    return got;
}

int C56Sdk_PioPrinterReadClear(Printer *p)
{
    FILE *f = open_in(p, "reply", "rb");
    if (f != NULL)
    {
        if (fseek(f, 0, SEEK_END) == 0)
            p->replyRead = ftell(f);
        fclose(f);
    }
    return 1;
}

/*
 * Stand-in for Windows' print spooler (winspool.drv), so that the print monitor agent runs
 * unchanged under Mono on Linux, which loads DllImport("winspool.drv") as libwinspool.drv.so.
 * Only the functions that WinAPI/WinSpool.cs declares, laid out as it reads them on 64-bit.
 *
 * The printers are the subfolders of the folder that SPOOLER_DIR names (default "spool").
 * Each file in a printer's folder whose name is a number is a print job of that id, made of
 * key=value lines: document, user, machine, driver, status, pages (printed), total, copies,
 * color, duplex, paper. Names are UTF-8 in the ANSI calls and, as Windows gives them, UTF-16 in
 * the notification data. A thread polls the folders and raises the change flags of each open
 * change handle; a job whose status has the printed bit leaves the queue (its file is removed)
 * once a notification has carried it.
 */
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <iconv.h>
#include <pthread.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>
#include <mono/metadata/appdomain.h>
#include <mono/metadata/debug-helpers.h>
#include <mono/metadata/object.h>
#include <mono/metadata/threads.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_LEVEL 124
#define ERROR_INVALID_PRINTER_NAME 1801

#define PRINTER_CHANGE_ADD_PRINTER 0x001
#define PRINTER_CHANGE_SET_PRINTER 0x002
#define PRINTER_CHANGE_DELETE_PRINTER 0x004
#define PRINTER_CHANGE_ADD_JOB 0x100
#define PRINTER_CHANGE_SET_JOB 0x200
#define PRINTER_CHANGE_DELETE_JOB 0x400

#define PRINTER_NOTIFY_TYPE 0
#define JOB_NOTIFY_TYPE 1
#define PRINTER_NOTIFY_FIELD_PRINTER_NAME 0x01
#define JOB_NOTIFY_FIELD_MACHINE_NAME 0x01
#define JOB_NOTIFY_FIELD_USER_NAME 0x03
#define JOB_NOTIFY_FIELD_DRIVER_NAME 0x08
#define JOB_NOTIFY_FIELD_DEVMODE 0x09
#define JOB_NOTIFY_FIELD_STATUS 0x0A
#define JOB_NOTIFY_FIELD_DOCUMENT 0x0D
#define JOB_NOTIFY_FIELD_SUBMITTED 0x10
#define JOB_NOTIFY_FIELD_TOTAL_PAGES 0x14
#define JOB_NOTIFY_FIELD_PAGES_PRINTED 0x15
#define JOB_FIELDS 9

#define DM_PAPERSIZE 0x0002
#define DM_COPIES 0x0100
#define DM_COLOR 0x0800
#define DM_DUPLEX 0x1000
#define JOB_STATUS_PRINTED 0x80

#define NAME_LEN 256
#define MAX_PRINTERS 32
#define MAX_JOBS 64

typedef int BOOL;

typedef struct {
    char *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode;
    char *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    uint32_t Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2;

typedef struct {
    uint16_t Type, Field;
    uint32_t Reserved, Id;
    struct { uint32_t cbBuf; const void *pBuf; } Data; /* the union NotifyData, read as Data */
} PRINTER_NOTIFY_INFO_DATA;

typedef struct {
    uint32_t Version, Flags, Count;
    PRINTER_NOTIFY_INFO_DATA aData[];
} PRINTER_NOTIFY_INFO;

typedef struct {
    uint16_t dmDeviceName[32];
    uint16_t dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    uint32_t dmFields;
    int16_t dmOrientation, dmPaperSize, dmPaperLength, dmPaperWidth, dmScale, dmCopies, dmDefaultSource, dmPrintQuality;
    int16_t dmColor, dmDuplex;
    char rest[124]; /* the rest of DEVMODEW, 220 bytes in all */
} DEVMODEW;

typedef struct {
    uint16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
} SYSTEMTIME;

/* What the polling thread saw of the printer folders */
typedef struct { unsigned id; ino_t ino; off_t size; struct timespec mtime; } job_seen;
typedef struct { char name[NAME_LEN]; ino_t ino; int njobs; job_seen jobs[MAX_JOBS]; } printer_seen;
typedef struct { int n; printer_seen printers[MAX_PRINTERS]; } spool_seen;

typedef struct handle {
    struct handle *next;
    int computer;          /* the computer's handle, else a printer's */
    ino_t ino;             /* the printer's folder */
    char name[NAME_LEN];   /* the printer's name as last seen */
    void *change;          /* the change handle: the wait handle of a ManualResetEvent */
    uint32_t event;        /* the gchandle that keeps that event alive */
    unsigned flags;        /* change flags not yet fetched */
} handle;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_once_t started = PTHREAD_ONCE_INIT;
static handle *handles;
static spool_seen seen;
static MonoClass *event_class;
static MonoMethod *event_ctor, *event_set, *event_get_handle;

static const char *spool_dir(void)
{
    const char *dir = getenv("SPOOLER_DIR");
    return dir ? dir : "spool";
}

/* "\\" and this host's name up to its first dot, as Mono's Environment.MachineName gives it */
static void machine_name(char *buf)
{
    strcpy(buf, "\\\\");
    gethostname(buf + 2, NAME_LEN - 3);
    buf[NAME_LEN - 1] = 0;
    buf[strcspn(buf, ".")] = 0;
}

static int job_id(const char *file, unsigned *id)
{
    char *end;
    if (!isdigit((unsigned char)file[0]))
        return 0;
    *id = strtoul(file, &end, 10);
    return !*end;
}

static void scan(spool_seen *s)
{
    char path[2 * NAME_LEN + 64];
    struct dirent *e, *f;
    struct stat st;
    DIR *spool = opendir(spool_dir()), *dir;
    s->n = 0;
    while (spool && (e = readdir(spool)) && s->n < MAX_PRINTERS) {
        snprintf(path, sizeof path, "%s/%s", spool_dir(), e->d_name);
        if (e->d_name[0] == '.' || stat(path, &st) || !S_ISDIR(st.st_mode) || !(dir = opendir(path)))
            continue;
        printer_seen *p = &s->printers[s->n++];
        snprintf(p->name, NAME_LEN, "%s", e->d_name);
        p->ino = st.st_ino;
        p->njobs = 0;
        while ((f = readdir(dir)) && p->njobs < MAX_JOBS) {
            job_seen *j = &p->jobs[p->njobs];
            snprintf(path, sizeof path, "%s/%s/%s", spool_dir(), e->d_name, f->d_name);
            if (job_id(f->d_name, &j->id) && !stat(path, &st) && S_ISREG(st.st_mode)) {
                j->ino = st.st_ino;
                j->size = st.st_size;
                j->mtime = st.st_mtim;
                p->njobs++;
            }
        }
        closedir(dir);
    }
    if (spool)
        closedir(spool);
}

static printer_seen *find_printer(spool_seen *s, ino_t ino)
{
    for (int i = 0; i < s->n; i++)
        if (s->printers[i].ino == ino)
            return &s->printers[i];
    return NULL;
}

static job_seen *find_job(printer_seen *p, unsigned id)
{
    for (int i = 0; p && i < p->njobs; i++)
        if (p->jobs[i].id == id)
            return &p->jobs[i];
    return NULL;
}

static unsigned job_changes(printer_seen *was, printer_seen *is)
{
    unsigned flags = 0;
    for (int i = 0; i < is->njobs; i++) {
        job_seen *j = &is->jobs[i], *old = find_job(was, j->id);
        if (!old)
            flags |= PRINTER_CHANGE_ADD_JOB;
        else if (old->ino != j->ino || old->size != j->size || memcmp(&old->mtime, &j->mtime, sizeof j->mtime))
            flags |= PRINTER_CHANGE_SET_JOB;
    }
    for (int i = 0; was && i < was->njobs; i++)
        if (!find_job(is, was->jobs[i].id))
            flags |= PRINTER_CHANGE_DELETE_JOB;
    return flags;
}

/* One poll: raises each handle's flags for what changed since the last one, and signals
   every change handle whose flags are pending */
static void update(void)
{
    static spool_seen now;
    scan(&now);
    pthread_mutex_lock(&lock);
    for (handle *h = handles; h; h = h->next) {
        if (h->computer) {
            for (int i = 0; i < now.n; i++)
                if (!find_printer(&seen, now.printers[i].ino))
                    h->flags |= PRINTER_CHANGE_ADD_PRINTER;
        } else {
            printer_seen *was = find_printer(&seen, h->ino), *is = find_printer(&now, h->ino);
            if (!is) {
                if (was)
                    h->flags |= PRINTER_CHANGE_DELETE_PRINTER;
                continue;
            }
            if (strcmp(is->name, h->name)) {
                strcpy(h->name, is->name);
                h->flags |= PRINTER_CHANGE_SET_PRINTER;
            }
            h->flags |= job_changes(was, is);
        }
    }
    seen = now;
    for (handle *h = handles; h; h = h->next) {
        if (h->change && h->flags) {
            MonoObject *exc;
            mono_runtime_invoke(event_set, mono_gchandle_get_target(h->event), NULL, &exc);
        }
    }
    pthread_mutex_unlock(&lock);
}

static MonoMethod *method(MonoClass *klass, const char *name, int args)
{
    MonoMethod *m = NULL;
    for (; klass && !(m = mono_class_get_method_from_name(klass, name, args)); klass = mono_class_get_parent(klass))
        ;
    return m;
}

/* Mono's own, not in its installed headers */
void *mono_threads_enter_gc_safe_region(void **stackdata);
void mono_threads_exit_gc_safe_region(void *cookie, void **stackdata);

/* Polls in a background thread of Mono's, so that it may call into Mono; it sleeps through
   Thread.Sleep, so that it ends when Mono aborts it at the end of the program, and stays in a
   GC safe region, so that Mono need not wait for it to stop (the calls into Mono's API switch
   to GC unsafe by themselves) */
static void *poll_spool(void *arg)
{
    void *stackdata;
    MonoBoolean background = 1;
    int32_t interval = 250;
    void *backgroundArgs[] = { &background }, *sleepArgs[] = { &interval };
    MonoObject *exc = NULL, *thread = (MonoObject *)mono_thread_attach(mono_get_root_domain());
    MonoClass *threadClass = mono_object_get_class(thread);
    mono_runtime_invoke(method(threadClass, "set_IsBackground", 1), thread, backgroundArgs, NULL);
    MonoMethodDesc *sleepDesc = mono_method_desc_new(":Sleep(int)", 0);
    MonoMethod *sleep = mono_method_desc_search_in_class(sleepDesc, threadClass);
    mono_method_desc_free(sleepDesc);
    void *cookie = mono_threads_enter_gc_safe_region(&stackdata);
    while (mono_runtime_invoke(sleep, NULL, sleepArgs, &exc), !exc)
        update();
    mono_threads_exit_gc_safe_region(cookie, &stackdata);
    mono_thread_detach((MonoThread *)thread);
    return NULL;
}

static void start(void)
{
    pthread_t thread;
    scan(&seen);
    pthread_create(&thread, NULL, poll_spool, NULL);
    pthread_detach(thread);
}

static handle *find_handle(void *p)
{
    handle *h = handles;
    while (h && h != p && (!p || h->change != p))
        h = h->next;
    return h;
}

static BOOL fail(int error)
{
    errno = error;
    return 0;
}

BOOL OpenPrinterA(const char *name, handle **printer, int defaults)
{
    char path[2 * NAME_LEN], machine[NAME_LEN];
    struct stat st;
    handle *h = calloc(1, sizeof *h);
    pthread_once(&started, start);
    machine_name(machine);
    snprintf(path, sizeof path, "%s/%s", spool_dir(), name ? name : "");
    if (name && !strcasecmp(name, machine))
        h->computer = 1;
    else if (!name || !*name || strchr(name, '/') || stat(path, &st) || !S_ISDIR(st.st_mode)) {
        free(h);
        return fail(ERROR_INVALID_PRINTER_NAME);
    } else {
        h->ino = st.st_ino;
        snprintf(h->name, NAME_LEN, "%s", name);
    }
    pthread_mutex_lock(&lock);
    h->next = handles;
    handles = h;
    pthread_mutex_unlock(&lock);
    *printer = h;
    return 1;
}

BOOL ClosePrinter(handle *printer)
{
    handle **p;
    pthread_mutex_lock(&lock);
    for (p = &handles; *p && *p != printer; p = &(*p)->next)
        ;
    int found = *p != NULL;
    if (found)
        *p = printer->next;
    pthread_mutex_unlock(&lock);
    if (!found)
        return fail(ERROR_INVALID_HANDLE);
    free(printer);
    return 1;
}

BOOL EnumPrintersA(uint32_t flags, const char *name, uint32_t level, void *buf, uint32_t size, uint32_t *needed, uint32_t *returned)
{
    if (level != 2)
        return fail(ERROR_INVALID_LEVEL);
    pthread_once(&started, start);
    pthread_mutex_lock(&lock);
    uint32_t n = seen.n, total = n * sizeof(PRINTER_INFO_2);
    for (uint32_t i = 0; i < n; i++)
        total += strlen(seen.printers[i].name) + 1;
    *needed = total;
    if (size < total) {
        pthread_mutex_unlock(&lock);
        return fail(ERROR_INSUFFICIENT_BUFFER);
    }
    PRINTER_INFO_2 *info = buf;
    char *names = (char *)buf + n * sizeof(PRINTER_INFO_2);
    memset(buf, 0, n * sizeof(PRINTER_INFO_2));
    for (uint32_t i = 0; i < n; i++) {
        info[i].pPrinterName = strcpy(names, seen.printers[i].name);
        names += strlen(names) + 1;
    }
    *returned = n;
    pthread_mutex_unlock(&lock);
    return 1;
}

/* Fails on every call, as the print monitor only asks whether the job is still there: with
   ERROR_INSUFFICIENT_BUFFER while the job's file exists, else ERROR_INVALID_PARAMETER */
BOOL GetJobA(handle *printer, uint32_t id, uint32_t level, void *buf, uint32_t size, uint32_t *needed)
{
    char path[2 * NAME_LEN + 64];
    struct stat st;
    pthread_mutex_lock(&lock);
    int exists = find_handle(printer) && !printer->computer;
    if (exists)
        snprintf(path, sizeof path, "%s/%s/%u", spool_dir(), printer->name, id);
    pthread_mutex_unlock(&lock);
    if (!exists)
        return fail(ERROR_INVALID_HANDLE);
    if (stat(path, &st))
        return fail(ERROR_INVALID_PARAMETER);
    *needed = 64;
    return fail(ERROR_INSUFFICIENT_BUFFER);
}

void *FindFirstPrinterChangeNotification(handle *printer, uint32_t filter, uint32_t options, void *notifyOptions)
{
    MonoBoolean initialState = 0;
    void *args[] = { &initialState };
    pthread_mutex_lock(&lock);
    if (!find_handle(printer) || printer->change) {
        pthread_mutex_unlock(&lock);
        fail(ERROR_INVALID_HANDLE);
        return (void *)-1;
    }
    if (!event_class) {
        event_class = mono_class_from_name(mono_get_corlib(), "System.Threading", "ManualResetEvent");
        event_ctor = method(event_class, ".ctor", 1);
        event_set = method(event_class, "Set", 0);
        event_get_handle = method(event_class, "get_Handle", 0);
    }
    MonoObject *event = mono_object_new(mono_domain_get(), event_class);
    mono_runtime_invoke(event_ctor, event, args, NULL);
    printer->event = mono_gchandle_new(event, 0);
    printer->change = *(void **)mono_object_unbox(mono_runtime_invoke(event_get_handle, event, NULL, NULL));
    printer->flags = 0;
    pthread_mutex_unlock(&lock);
    return printer->change;
}

static char *add_entry(PRINTER_NOTIFY_INFO *info, char *data, uint16_t type, uint16_t field, uint32_t id, const void *buf, size_t size)
{
    PRINTER_NOTIFY_INFO_DATA *d = &info->aData[info->Count++];
    d->Type = type;
    d->Field = field;
    d->Id = id;
    d->Data.cbBuf = size;
    d->Data.pBuf = memcpy(data, buf, size);
    return data + ((size + 7) & ~7);
}

/* UTF-8 to UTF-16 with its closing zero, in at most n units; gives its size in bytes */
static size_t widen(const char *s, uint16_t *out, size_t n)
{
    char *in = (char *)s, *o = (char *)out;
    size_t inLeft = strlen(s), outLeft = (n - 1) * sizeof *out;
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    iconv(cd, &in, &inLeft, &o, &outLeft);
    iconv_close(cd);
    *(uint16_t *)o = 0;
    return o + sizeof *out - (char *)out;
}

static char *add_string(PRINTER_NOTIFY_INFO *info, char *data, uint16_t type, uint16_t field, uint32_t id, const char *s)
{
    uint16_t wide[NAME_LEN];
    return add_entry(info, data, type, field, id, wide, widen(s, wide, NAME_LEN));
}

static void add_number(PRINTER_NOTIFY_INFO *info, uint16_t field, uint32_t id, uint32_t value)
{
    PRINTER_NOTIFY_INFO_DATA *d = &info->aData[info->Count++];
    d->Type = JOB_NOTIFY_TYPE;
    d->Field = field;
    d->Id = id;
    d->Data.cbBuf = value;
}

/* Adds the job fields of one job file; what it leaves out comes from the file's name, owner and
   modification time, and from this host's name */
static char *add_job(PRINTER_NOTIFY_INFO *info, char *data, const char *printer, const char *path, const char *file, uint32_t id)
{
    char document[NAME_LEN], user[NAME_LEN], machine[NAME_LEN], driver[NAME_LEN] = "", line[NAME_LEN + 16];
    uint32_t status = 0, pages = 0, total = 0;
    DEVMODEW devmode = { .dmSpecVersion = 0x401, .dmSize = sizeof(DEVMODEW) };
    SYSTEMTIME submitted;
    struct stat st;
    struct tm tm;
    struct passwd *owner;
    FILE *f = fopen(path, "r");
    if (!f || fstat(fileno(f), &st)) {
        if (f)
            fclose(f);
        return data;
    }
    owner = getpwuid(st.st_uid);
    snprintf(document, NAME_LEN, "%s", file);
    snprintf(user, NAME_LEN, "%s", owner ? owner->pw_name : "");
    machine_name(machine);
    widen(printer, devmode.dmDeviceName, 32);
    gmtime_r(&st.st_mtime, &tm);
    submitted = (SYSTEMTIME){ tm.tm_year + 1900, tm.tm_mon + 1, tm.tm_wday, tm.tm_mday, tm.tm_hour, tm.tm_min, tm.tm_sec, st.st_mtim.tv_nsec / 1000000 };
    while (fgets(line, sizeof line, f)) {
        char *value = strchr(line, '=');
        if (!value)
            continue;
        *value++ = 0;
        value[strcspn(value, "\r\n")] = 0;
        if (!strcmp(line, "document"))
            snprintf(document, NAME_LEN, "%s", value);
        else if (!strcmp(line, "user"))
            snprintf(user, NAME_LEN, "%s", value);
        else if (!strcmp(line, "machine"))
            snprintf(machine, NAME_LEN, "%s", value);
        else if (!strcmp(line, "driver"))
            snprintf(driver, NAME_LEN, "%s", value);
        else if (!strcmp(line, "status"))
            status = strtoul(value, NULL, 10);
        else if (!strcmp(line, "pages"))
            pages = strtoul(value, NULL, 10);
        else if (!strcmp(line, "total"))
            total = strtoul(value, NULL, 10);
        else if (!strcmp(line, "copies"))
            devmode.dmFields |= DM_COPIES, devmode.dmCopies = atoi(value);
        else if (!strcmp(line, "color"))
            devmode.dmFields |= DM_COLOR, devmode.dmColor = atoi(value);
        else if (!strcmp(line, "duplex"))
            devmode.dmFields |= DM_DUPLEX, devmode.dmDuplex = atoi(value);
        else if (!strcmp(line, "paper"))
            devmode.dmFields |= DM_PAPERSIZE, devmode.dmPaperSize = atoi(value);
    }
    fclose(f);
    data = add_string(info, data, JOB_NOTIFY_TYPE, JOB_NOTIFY_FIELD_DOCUMENT, id, document);
    data = add_string(info, data, JOB_NOTIFY_TYPE, JOB_NOTIFY_FIELD_USER_NAME, id, user);
    data = add_string(info, data, JOB_NOTIFY_TYPE, JOB_NOTIFY_FIELD_MACHINE_NAME, id, machine);
    data = add_string(info, data, JOB_NOTIFY_TYPE, JOB_NOTIFY_FIELD_DRIVER_NAME, id, driver);
    data = add_entry(info, data, JOB_NOTIFY_TYPE, JOB_NOTIFY_FIELD_DEVMODE, id, &devmode, sizeof devmode);
    data = add_entry(info, data, JOB_NOTIFY_TYPE, JOB_NOTIFY_FIELD_SUBMITTED, id, &submitted, sizeof submitted);
    add_number(info, JOB_NOTIFY_FIELD_STATUS, id, status);
    add_number(info, JOB_NOTIFY_FIELD_PAGES_PRINTED, id, pages);
    add_number(info, JOB_NOTIFY_FIELD_TOTAL_PAGES, id, total);
    /* a printed job leaves the queue now that a notification carries it */
    if (status & JOB_STATUS_PRINTED)
        unlink(path);
    return data;
}

BOOL FindNextPrinterChangeNotification(void *change, int *changes, void *notifyOptions, PRINTER_NOTIFY_INFO **notifyInfo)
{
    char path[2 * NAME_LEN + 64];
    struct dirent *e;
    unsigned id;
    pthread_mutex_lock(&lock);
    handle *h = change ? find_handle(change) : NULL;
    if (!h) {
        pthread_mutex_unlock(&lock);
        return fail(ERROR_INVALID_HANDLE);
    }
    *changes = h->flags;
    h->flags = 0;
    int entries = h->computer ? seen.n : 1 + MAX_JOBS * JOB_FIELDS;
    size_t dataSize = h->computer ? seen.n * 2 * NAME_LEN : (1 + MAX_JOBS * 4) * 2 * NAME_LEN + MAX_JOBS * (sizeof(DEVMODEW) + sizeof(SYSTEMTIME) + 16);
    PRINTER_NOTIFY_INFO *info = calloc(1, sizeof *info + entries * sizeof info->aData[0] + dataSize);
    char *data = (char *)&info->aData[entries];
    info->Version = 2;
    if (h->computer) {
        for (int i = 0; i < seen.n; i++)
            data = add_string(info, data, PRINTER_NOTIFY_TYPE, PRINTER_NOTIFY_FIELD_PRINTER_NAME, 0, seen.printers[i].name);
    } else {
        data = add_string(info, data, PRINTER_NOTIFY_TYPE, PRINTER_NOTIFY_FIELD_PRINTER_NAME, 0, h->name);
        snprintf(path, sizeof path, "%s/%s", spool_dir(), h->name);
        DIR *dir = opendir(path);
        while (dir && (e = readdir(dir)) && info->Count + JOB_FIELDS <= (uint32_t)entries) {
            snprintf(path, sizeof path, "%s/%s/%s", spool_dir(), h->name, e->d_name);
            if (job_id(e->d_name, &id))
                data = add_job(info, data, h->name, path, e->d_name, id);
        }
        if (dir)
            closedir(dir);
    }
    pthread_mutex_unlock(&lock);
    *notifyInfo = info;
    return 1;
}

BOOL FindClosePrinterChangeNotification(void *change)
{
    pthread_mutex_lock(&lock);
    handle *h = change ? find_handle(change) : NULL;
    if (h) {
        h->change = NULL;
        mono_gchandle_free(h->event); /* the event closes its handle when it is collected */
    }
    pthread_mutex_unlock(&lock);
    return h ? 1 : fail(ERROR_INVALID_HANDLE);
}

BOOL FreePrinterNotifyInfo(PRINTER_NOTIFY_INFO *info)
{
    free(info);
    return 1;
}

/*
 * Stand-in for the Windows Removable Storage API (NtmsApi.dll), so that DuplicateRSM runs where no
 * RSM service drives a tape library. It is not RSM: each host is one plain-text catalog, the file
 * $NTMS_HOSTS/<host>, one object a line, its fields split by '|':
 *   type|GUID|name|MediaType|DeviceType
 *   pool|GUID|parent pool or none|name|description|PoolType|media type or none
 *   medium|GUID|pool|name|media type or none
 *   partition|GUID|medium|name|state|logical medium or none|OMID label id in hex|label type|label info
 * Every call reads the catalog again, and every change is written back to it at once. A failed
 * OpenNtmsSession leaves its error in errno, where the runtime captures a call's last error here.
 */
#include <errno.h>
#include <limits.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { TYPE = 13, POOL = 12, PARTITION = 14, MEDIUM = 15 };
enum { OPEN_EXISTING = 1, CREATE_NEW = 2, ERROR_ON_DUPLICATE = 1, PARTSTATE_FULL = 6, BACKUP_POOL = 1000 };
enum {
    ERROR_INVALID_HANDLE = 6, ERROR_INVALID_PARAMETER = 87, ERROR_INSUFFICIENT_BUFFER = 122,
    ERROR_ALREADY_EXISTS = 183, RPC_S_SERVER_UNAVAILABLE = 1722, ERROR_INVALID_MEDIA = 4300,
    ERROR_INVALID_MEDIA_POOL = 4302, ERROR_OBJECT_NOT_FOUND = 4312, ERROR_DATABASE_FAILURE = 4313
};

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

/* The information structures, field for field as RsmApi marshals them. */
typedef struct {
    int32_t size, type;
    uint16_t created[8], modified[8];
    GUID guid;
    int32_t enabled, operationalState;
    uint16_t name[64], description[127];
} HEADER;
typedef struct {
    HEADER h;
    int32_t poolType;
    GUID mediaType, parent;
    int32_t allocationPolicy, deallocationPolicy, maxAllocates, physicalMedia, logicalMedia, mediaPools;
} POOLINFO;
typedef struct { HEADER h; int32_t mediaType, sides, readWrite, deviceType; } TYPEINFO;
typedef struct {
    HEADER h;
    GUID library, pool, location;
    int32_t locationType;
    GUID mediaType, homeSlot;
} MEDIUMINFO;
typedef struct {
    HEADER h;
    GUID medium, logical;
    int32_t state;
    int16_t side;
    int32_t labelLength;
    uint8_t label[255];
    uint16_t labelType[64], labelInfo[256];
} PARTINFO;

/* One catalog line. parent: the pool or medium it stands in; ref: its media type, or for a
 * partition its logical medium; a: MediaType, PoolType or state; b: DeviceType. */
typedef struct {
    int kind;
    GUID id, parent, ref;
    int a, b, labelLength;
    uint8_t label[255];
    char name[256], description[512], labelType[256], labelInfo[1024];
} OBJ;
typedef struct { OBJ *o; int n; } CATALOG;

/* The fields of each kind of line, after its tag: i id, p parent, r ref, n name, d description,
 * a and b numbers, l label id, t label type, f label info. */
static const struct { const char *tag; int kind; const char *fields; } kinds[] = {
    { "type", TYPE, "inab" }, { "pool", POOL, "ipndar" },
    { "medium", MEDIUM, "ipnr" }, { "partition", PARTITION, "ipnarltf" }
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char **hosts;
static intptr_t hostCount;

static const GUID none;

static int same(const GUID *x, const GUID *y) { return memcmp(x, y, sizeof(GUID)) == 0; }

static void toUtf16(uint16_t *d, int cap, const char *s)
{
    const unsigned char *p = (const unsigned char *)s;
    int n = 0;
    while (*p && n < cap - 1) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more)
            c &= 0x3F >> more;
        while (more-- > 0 && (*p & 0xC0) == 0x80)
            c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 2 >= cap)
                break;
            d[n++] = 0xD800 | ((c - 0x10000) >> 10);
            c = 0xDC00 | (c & 0x3FF);
        }
        d[n++] = c;
    }
    d[n] = 0;
}

static void fromUtf16(char *d, int cap, const uint16_t *s, int max)
{
    int n = 0;
    for (int i = 0; i < max && s[i]; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < max && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        int len = c < 0x80 ? 1 : c < 0x800 ? 2 : c < 0x10000 ? 3 : 4;
        if (n + len >= cap)
            break;
        d[n++] = len == 1 ? c : ((0xF0 << (4 - len)) & 0xFF) | (c >> (6 * (len - 1)));
        for (int k = len - 2; k >= 0; k--)
            d[n++] = 0x80 | ((c >> (6 * k)) & 0x3F);
    }
    d[n] = 0;
}

static void readGuid(GUID *g, const char *s)
{
    *g = none;
    sscanf(s, "%8x-%4hx-%4hx-%2hhx%2hhx-%2hhx%2hhx%2hhx%2hhx%2hhx%2hhx", &g->d1, &g->d2, &g->d3,
           &g->d4[0], &g->d4[1], &g->d4[2], &g->d4[3], &g->d4[4], &g->d4[5], &g->d4[6], &g->d4[7]);
}

static void writeGuid(FILE *f, const GUID *g)
{
    if (same(g, &none))
        fputs("none", f);
    else
        fprintf(f, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", g->d1, g->d2, g->d3, g->d4[0],
                g->d4[1], g->d4[2], g->d4[3], g->d4[4], g->d4[5], g->d4[6], g->d4[7]);
}

static void newGuid(GUID *g)
{
    FILE *f = fopen("/dev/urandom", "rb");
    if (!f || fread(g, sizeof *g, 1, f) != 1)
        for (size_t i = 0; i < sizeof *g; i++)
            ((uint8_t *)g)[i] = rand();
    if (f)
        fclose(f);
    g->d3 = (g->d3 & 0x0FFF) | 0x4000;
    g->d4[0] = (g->d4[0] & 0x3F) | 0x80;
}

static char *catalogPath(const char *host)
{
    const char *dir = getenv("NTMS_HOSTS");
    static __thread char path[4096];
    snprintf(path, sizeof path, "%s/%s", dir ? dir : ".", host);
    return path;
}

static OBJ *add(CATALOG *c, int kind, const GUID *parent)
{
    c->o = realloc(c->o, (c->n + 1) * sizeof(OBJ));
    OBJ *o = &c->o[c->n++];
    memset(o, 0, sizeof *o);
    o->kind = kind;
    newGuid(&o->id);
    o->parent = *parent;
    return o;
}

static int load(const char *host, CATALOG *c)
{
    FILE *f = fopen(catalogPath(host), "r");
    c->o = NULL;
    c->n = 0;
    if (!f)
        return -1;
    char *line = NULL;
    size_t cap = 0;
    while (getline(&line, &cap, f) >= 0) {
        line[strcspn(line, "\r\n")] = 0;
        char *rest = line, *tag = strsep(&rest, "|");
        for (size_t k = 0; k < sizeof kinds / sizeof kinds[0]; k++) {
            if (strcmp(tag, kinds[k].tag) != 0)
                continue;
            OBJ *o = add(c, kinds[k].kind, &none);
            for (const char *field = kinds[k].fields; *field; field++) {
                char *v = rest ? strsep(&rest, "|") : "";
                switch (*field) {
                case 'i': readGuid(&o->id, v); break;
                case 'p': readGuid(&o->parent, v); break;
                case 'r': readGuid(&o->ref, v); break;
                case 'n': snprintf(o->name, sizeof o->name, "%s", v); break;
                case 'd': snprintf(o->description, sizeof o->description, "%s", v); break;
                case 'a': o->a = atoi(v); break;
                case 'b': o->b = atoi(v); break;
                case 't': snprintf(o->labelType, sizeof o->labelType, "%s", v); break;
                case 'f': snprintf(o->labelInfo, sizeof o->labelInfo, "%s", v); break;
                case 'l':
                    while (o->labelLength < 255 && sscanf(v + 2 * o->labelLength, "%2hhx", &o->label[o->labelLength]) == 1)
                        o->labelLength++;
                    break;
                }
            }
        }
    }
    free(line);
    fclose(f);
    return 0;
}

static int save(const char *host, CATALOG *c)
{
    FILE *f = fopen(catalogPath(host), "w");
    if (!f)
        return ERROR_DATABASE_FAILURE;
    for (int i = 0; i < c->n; i++) {
        OBJ *o = &c->o[i];
        for (size_t k = 0; k < sizeof kinds / sizeof kinds[0]; k++) {
            if (kinds[k].kind != o->kind)
                continue;
            fputs(kinds[k].tag, f);
            for (const char *field = kinds[k].fields; *field; field++) {
                fputc('|', f);
                switch (*field) {
                case 'i': writeGuid(f, &o->id); break;
                case 'p': writeGuid(f, &o->parent); break;
                case 'r': writeGuid(f, &o->ref); break;
                case 'n': fputs(o->name, f); break;
                case 'd': fputs(o->description, f); break;
                case 'a': fprintf(f, "%d", o->a); break;
                case 'b': fprintf(f, "%d", o->b); break;
                case 't': fputs(o->labelType, f); break;
                case 'f': fputs(o->labelInfo, f); break;
                case 'l':
                    for (int j = 0; j < o->labelLength; j++)
                        fprintf(f, "%02x", o->label[j]);
                    break;
                }
            }
            fputc('\n', f);
        }
    }
    return fclose(f) == 0 ? 0 : ERROR_DATABASE_FAILURE;
}

/* Copies the host of an open session and reads its catalog; the caller frees c->o. */
static int openCatalog(intptr_t session, char *host, CATALOG *c)
{
    int open;
    c->o = NULL;
    c->n = 0;
    pthread_mutex_lock(&lock);
    open = session >= 1 && session <= hostCount && hosts[session - 1];
    if (open)
        strcpy(host, hosts[session - 1]);
    pthread_mutex_unlock(&lock);
    if (!open)
        return ERROR_INVALID_HANDLE;
    return load(host, c) == 0 ? 0 : ERROR_DATABASE_FAILURE;
}

/* kind 0 finds an object of any kind. */
static OBJ *find(CATALOG *c, const GUID *id, int kind)
{
    for (int i = 0; i < c->n; i++)
        if (same(&c->o[i].id, id) && (kind == 0 || c->o[i].kind == kind))
            return &c->o[i];
    return NULL;
}

static int count(CATALOG *c, int kind, const GUID *parent)
{
    int n = 0;
    for (int i = 0; i < c->n; i++)
        n += c->o[i].kind == kind && same(&c->o[i].parent, parent);
    return n;
}

intptr_t OpenNtmsSession(const uint16_t *server, const uint16_t *application, int options)
{
    char host[256];
    CATALOG c;
    fromUtf16(host, sizeof host, server, INT_MAX);
    if (load(host, &c) != 0) {
        errno = RPC_S_SERVER_UNAVAILABLE;
        return -1;
    }
    free(c.o);
    pthread_mutex_lock(&lock);
    hosts = realloc(hosts, (hostCount + 1) * sizeof *hosts);
    hosts[hostCount++] = strdup(host);
    intptr_t session = hostCount;
    pthread_mutex_unlock(&lock);
    return session;
}

int CloseNtmsSession(intptr_t session)
{
    int rc = ERROR_INVALID_HANDLE;
    pthread_mutex_lock(&lock);
    if (session >= 1 && session <= hostCount && hosts[session - 1]) {
        free(hosts[session - 1]);
        hosts[session - 1] = NULL;
        rc = 0;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

/* Without a container: the top-level pools, or the media types. */
int EnumerateNtmsObject(intptr_t session, const GUID *container, uint8_t *list, int *listSize, int type, int options)
{
    char host[256];
    CATALOG c;
    int rc = openCatalog(session, host, &c), n = 0;
    if (rc == 0 && container && !find(&c, container, 0))
        rc = ERROR_OBJECT_NOT_FOUND;
    for (int i = 0; rc == 0 && i < c.n; i++) {
        if (c.o[i].kind != type || !same(&c.o[i].parent, container ? container : &none))
            continue;
        if (n < *listSize)
            memcpy(list + sizeof(GUID) * n, &c.o[i].id, sizeof(GUID));
        n++;
    }
    if (rc == 0) {
        rc = n > *listSize ? ERROR_INSUFFICIENT_BUFFER : 0;
        *listSize = n;
    }
    free(c.o);
    return rc;
}

int GetNtmsObjectInformation(intptr_t session, const GUID *id, void *info)
{
    char host[256];
    CATALOG c;
    HEADER *h = info;
    int rc = openCatalog(session, host, &c);
    OBJ *o = rc ? NULL : find(&c, id, 0);
    if (rc == 0 && !o)
        rc = ERROR_OBJECT_NOT_FOUND;
    else if (rc == 0 && o->kind != h->type)
        rc = ERROR_INVALID_PARAMETER;
    if (rc == 0) {
        h->guid = o->id;
        toUtf16(h->name, 64, o->name);
        toUtf16(h->description, 127, o->description);
    }
    if (rc == 0 && o->kind == POOL) {
        POOLINFO *p = info;
        p->poolType = o->a;
        p->mediaType = o->ref;
        p->physicalMedia = count(&c, MEDIUM, &o->id);
        p->mediaPools = count(&c, POOL, &o->id);
    } else if (rc == 0 && o->kind == TYPE) {
        TYPEINFO *t = info;
        t->mediaType = o->a;
        t->deviceType = o->b;
    } else if (rc == 0 && o->kind == MEDIUM) {
        MEDIUMINFO *m = info;
        m->pool = o->parent;
        m->mediaType = o->ref;
    } else if (rc == 0 && o->kind == PARTITION) {
        PARTINFO *p = info;
        p->medium = o->parent;
        p->logical = o->ref;
        p->state = o->a;
        p->labelLength = o->labelLength;
        memcpy(p->label, o->label, sizeof p->label);
        toUtf16(p->labelType, 64, o->labelType);
        toUtf16(p->labelInfo, 256, o->labelInfo);
    }
    free(c.o);
    return rc;
}

/* The name is a path of pool names; '\' and '/' both separate its parts. */
int CreateNtmsMediaPool(intptr_t session, const uint16_t *poolName, const GUID *mediaType, int action,
                        void *securityAttributes, GUID *poolId)
{
    char host[256], path[2048], *position, *part, *next;
    CATALOG c;
    GUID parent = none;
    OBJ *pool = NULL;
    int rc = openCatalog(session, host, &c);
    fromUtf16(path, sizeof path, poolName, INT_MAX);
    for (part = strtok_r(path, "\\/", &position); rc == 0 && part; part = next) {
        next = strtok_r(NULL, "\\/", &position);
        pool = NULL;
        for (int i = 0; i < c.n && !pool; i++)
            if (c.o[i].kind == POOL && same(&c.o[i].parent, &parent) && strcmp(c.o[i].name, part) == 0)
                pool = &c.o[i];
        if (next && !pool)
            rc = ERROR_OBJECT_NOT_FOUND;
        else if (next)
            parent = pool->id;
        else
            break;
    }
    if (rc == 0 && !part)
        rc = ERROR_INVALID_PARAMETER;
    else if (rc == 0 && pool && action == CREATE_NEW)
        rc = ERROR_ALREADY_EXISTS;
    else if (rc == 0 && pool)
        *poolId = pool->id;
    else if (rc == 0 && action == OPEN_EXISTING)
        rc = ERROR_OBJECT_NOT_FOUND;
    else if (rc == 0 && !same(mediaType, &none) && !find(&c, mediaType, TYPE))
        rc = ERROR_INVALID_MEDIA;
    else if (rc == 0) {
        pool = add(&c, POOL, &parent);
        snprintf(pool->name, sizeof pool->name, "%s", part);
        pool->a = BACKUP_POOL;
        pool->ref = *mediaType;
        *poolId = pool->id;
        rc = save(host, &c);
    }
    free(c.o);
    return rc;
}

int CreateNtmsMedia(intptr_t session, MEDIUMINFO *medium, PARTINFO *partition, int options)
{
    char host[256];
    CATALOG c;
    int rc = openCatalog(session, host, &c);
    if (rc == 0 && !find(&c, &medium->pool, POOL))
        rc = ERROR_INVALID_MEDIA_POOL;
    for (int i = 0; rc == 0 && (options & ERROR_ON_DUPLICATE) && i < c.n; i++)
        if (c.o[i].kind == PARTITION && c.o[i].labelLength == partition->labelLength
            && memcmp(c.o[i].label, partition->label, c.o[i].labelLength) == 0)
            rc = ERROR_ALREADY_EXISTS;
    if (rc == 0) {
        OBJ *o = add(&c, MEDIUM, &medium->pool);
        fromUtf16(o->name, sizeof o->name, medium->h.name, 64);
        o->ref = medium->mediaType;
        medium->h.guid = partition->medium = o->id;
        o = add(&c, PARTITION, &medium->h.guid);
        fromUtf16(o->name, sizeof o->name, partition->h.name, 64);
        o->a = partition->state;
        o->ref = partition->logical;
        o->labelLength = partition->labelLength;
        memcpy(o->label, partition->label, sizeof o->label);
        fromUtf16(o->labelType, sizeof o->labelType, partition->labelType, 64);
        fromUtf16(o->labelInfo, sizeof o->labelInfo, partition->labelInfo, 256);
        partition->h.guid = o->id;
        rc = save(host, &c);
    }
    free(c.o);
    return rc;
}

/* Completes the partition of the logical medium given. */
int SetNtmsMediaComplete(intptr_t session, const GUID *logicalMedium)
{
    char host[256];
    CATALOG c;
    int rc = openCatalog(session, host, &c), found = 0;
    for (int i = 0; rc == 0 && !found && i < c.n; i++) {
        found = c.o[i].kind == PARTITION && !same(logicalMedium, &none) && same(&c.o[i].ref, logicalMedium);
        if (found) {
            c.o[i].a = PARTSTATE_FULL;
            rc = save(host, &c);
        }
    }
    if (rc == 0 && !found)
        rc = ERROR_OBJECT_NOT_FOUND;
    free(c.o);
    return rc;
}

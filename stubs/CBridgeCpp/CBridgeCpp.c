/*
 * Stand-in for the native Gateway library (CBridgeCpp.dll): the real one, with its own window, its
 * bill of materials and its materials database, cannot be had here. This small C library does the
 * same work on an in-memory model, for the .NET interface and the add-in that import it. Materials
 * and processes come from CBridgeCppRecords.txt beside the library. The Gateway window's web view
 * is not rebuilt: GatewayWindow_Command takes one typed command of the Gateway's user and answers
 * in text.
 *
 * Strings from CharSet.Unicode imports are UTF-16; out-strings fill 256-character StringBuilders.
 * One lock guards everything; it is never held while a host callback runs.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))
#define OUT_CAPACITY 255
#define WAIT_SECONDS 5
#define SHOW_COMMAND 2304

enum { UPDATE_IN_PROGRESS, WAITING_FOR_OBSERVERS, UP_TO_DATE };
enum { PROPERTY_BOOLEAN = 0, PROPERTY_DOUBLE = 1, PROPERTY_TEXT = 3 };
enum { MATERIAL_RECORD, PROCESS_RECORD };
enum { SEND_SELECT, SEND_ACTIVATE, SEND_ASSIGN, SEND_PROCESS, SEND_PROPERTIES, SEND_NOTIFY };
enum { DENSITY, YOUNGS_MODULUS, POISSONS_RATIO, YIELD_STRENGTH, TENSILE_STRENGTH,
       THERMAL_CONDUCTIVITY, THERMAL_EXPANSION, SPECIFIC_HEAT, VALUE_COUNT };

struct Gateway;

typedef struct Handle { struct Gateway *gateway; } Handle;

typedef struct Record {
    int kind, identity;
    char *name, *server, *database_key, *history_guid, *version_guid;
    double values[VALUE_COUNT];
} Record;

typedef struct Property {
    char *label;
    int type;
    double number;
    char *text;
} Property;

typedef struct Node {
    struct Gateway *gateway;
    char *name, *unit_system, *volume_unit;
    int type, selected, model_id;
    void *hidden_data;
    double volume;
    Record *material, *process;
    struct Node **children;
    int child_count;
    Property *properties;
    int property_count;
} Node;

typedef struct NodeList { Node **nodes; int count; } NodeList;

/* Field order of the .NET interface's HostCallbacks1. */
typedef struct Callbacks {
    void (*sync)(void);
    void (*select)(void *model);
    int (*assign)(void *material, void *nodes);
    void (*notify)(void *model);
    int (*assign_process)(void *nodes);
    int (*activate_node)(void *node);
    int (*update_part_properties)(void *nodes);
} Callbacks;

typedef struct Command {
    int kind;
    Node *node;
    Record *record;
    NodeList *nodes;
    struct Command *next;
} Command;

typedef struct Bridge {
    struct Gateway *gateway;
    Callbacks callbacks;
    char *application_name;
    void (*runner)(void);
    pthread_t thread;
    int subscriber, started, stopped, observer, outstanding;
    Command *head, *tail;
    struct Bridge *next;
} Bridge;

typedef struct Gateway {
    Handle bill_of_materials, command_queue;
    char *application_name, *application_identifier;
    Bridge *bridges;
    int last_subscriber;
    Node **nodes;           /* every node made, freed with the Gateway */
    int node_count;
    Record **records;       /* every record made, freed with the Gateway */
    int record_count;
    Record *catalogue;      /* the materials and processes of the data file */
    int catalogue_count;
    Node **roots;
    int root_count;
    Node *active;
    int production_volume, available, frozen, state, shown, redraws;
    int selection_touched, active_touched;
} Gateway;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
static Gateway *current;
static char *answer;
static size_t answer_length, answer_capacity;

/* ---------- strings ---------- */

static char *copy_text(const char *s)
{
    return strdup(s ? s : "");
}

static char *from_utf16(const uint16_t *s)
{
    size_t n = 0, o = 0;
    while (s && s[n]) n++;
    char *out = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = 0xC0 | c >> 6; out[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[o++] = 0xE0 | c >> 12; out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
        else { out[o++] = 0xF0 | c >> 18; out[o++] = 0x80 | ((c >> 12) & 0x3F); out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
    }
    out[o] = 0;
    return out;
}

/* Writes s into a caller's buffer of OUT_CAPACITY characters; returns the units written. */
static int to_utf16(const char *s, uint16_t *out)
{
    const unsigned char *p = (const unsigned char *)(s ? s : "");
    int o = 0;
    if (!out) return 0;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (o + 2 > OUT_CAPACITY) break;
            out[o++] = 0xD800 + ((c - 0x10000) >> 10);
            out[o++] = 0xDC00 + ((c - 0x10000) & 0x3FF);
        } else {
            if (o + 1 > OUT_CAPACITY) break;
            out[o++] = (uint16_t)c;
        }
    }
    out[o] = 0;
    return o;
}

static void say(const char *format, ...)
{
    va_list args;
    for (;;) {
        va_start(args, format);
        int n = vsnprintf(answer + answer_length, answer_capacity - answer_length, format, args);
        va_end(args);
        if (answer && answer_length + n < answer_capacity) { answer_length += n; return; }
        answer_capacity = (answer_capacity + n + 1) * 2;
        answer = realloc(answer, answer_capacity);
    }
}

/* ---------- records ---------- */

static void load_catalogue(Gateway *g)
{
    Dl_info info;
    char path[4096], line[1024];
    dladdr((void *)load_catalogue, &info);
    snprintf(path, sizeof path, "%s", info.dli_fname ? info.dli_fname : "");
    char *slash = strrchr(path, '/');
    snprintf(slash ? slash + 1 : path, sizeof path - (slash ? slash + 1 - path : 0), "CBridgeCppRecords.txt");
    FILE *f = fopen(path, "r");
    if (!f) { fprintf(stderr, "CBridgeCpp: cannot read %s\n", path); return; }
    while (fgets(line, sizeof line, f)) {
        char *fields[13] = {0};
        int n = 0;
        line[strcspn(line, "\r\n")] = 0;
        if (!line[0] || line[0] == '#') continue;
        for (char *save, *t = strtok_r(line, "|", &save); t && n < 13; t = strtok_r(NULL, "|", &save))
            fields[n++] = t;
        if (n < 5) continue;
        g->catalogue = realloc(g->catalogue, sizeof(Record) * (g->catalogue_count + 1));
        Record *r = &g->catalogue[g->catalogue_count++];
        memset(r, 0, sizeof *r);
        r->kind = strcmp(fields[0], "process") == 0 ? PROCESS_RECORD : MATERIAL_RECORD;
        r->identity = g->catalogue_count;
        r->name = copy_text(fields[1]);
        r->server = copy_text("");
        r->database_key = copy_text(fields[2]);
        r->history_guid = copy_text(fields[3]);
        r->version_guid = copy_text(fields[4]);
        for (int i = 0; i < VALUE_COUNT && 5 + i < n; i++) r->values[i] = strtod(fields[5 + i], NULL);
    }
    fclose(f);
}

static Record *make_record(Gateway *g, const Record *from, const char *server)
{
    Record *r = malloc(sizeof *r);
    *r = *from;
    r->name = copy_text(from->name);
    r->server = copy_text(server);
    r->database_key = copy_text(from->database_key);
    r->history_guid = copy_text(from->history_guid);
    r->version_guid = copy_text(from->version_guid);
    g->records = realloc(g->records, sizeof(Record *) * (g->record_count + 1));
    g->records[g->record_count++] = r;
    return r;
}

static void free_record_texts(Record *r)
{
    free(r->name); free(r->server); free(r->database_key); free(r->history_guid); free(r->version_guid);
}

static Record *construct(Node *node, int kind, const uint16_t *server, const uint16_t *key,
                         const uint16_t *history, const uint16_t *version)
{
    Record *found = NULL;
    char *k = from_utf16(key), *h = from_utf16(history), *v = from_utf16(version), *s = from_utf16(server);
    pthread_mutex_lock(&lock);
    Gateway *g = node->gateway;
    for (int i = 0; i < g->catalogue_count && !found; i++) {
        Record *r = &g->catalogue[i];
        if (r->kind == kind && !strcmp(r->database_key, k) && !strcmp(r->history_guid, h) && !strcmp(r->version_guid, v))
            found = make_record(g, r, s);
    }
    pthread_mutex_unlock(&lock);
    free(k); free(h); free(v); free(s);
    return found;
}

static Record *find_in_catalogue(Gateway *g, int kind, const char *name)
{
    for (int i = 0; i < g->catalogue_count; i++)
        if (g->catalogue[i].kind == kind && !strcmp(g->catalogue[i].name, name)) return &g->catalogue[i];
    return NULL;
}

EXPORT void *MIMaterial_Construct(Node *node, const uint16_t *server, const uint16_t *key, const uint16_t *history, const uint16_t *version)
{
    return construct(node, MATERIAL_RECORD, server, key, history, version);
}

EXPORT void *MIProcess_Construct(Node *node, const uint16_t *server, const uint16_t *key, const uint16_t *history, const uint16_t *version)
{
    return construct(node, PROCESS_RECORD, server, key, history, version);
}

EXPORT void MIRecord_GetName(Record *r, uint16_t *s) { to_utf16(r->name, s); }
EXPORT void MIRecord_GetDatabaseKey(Record *r, uint16_t *s) { to_utf16(r->database_key, s); }
EXPORT int MIRecord_GetRecordHistoryIdentity(Record *r) { return r->identity; }
EXPORT void MIRecord_GetRecordHistoryGuid(Record *r, uint16_t *s) { to_utf16(r->history_guid, s); }
EXPORT int MIRecord_GetRecordVersionGuid(Record *r, uint16_t *s) { return to_utf16(r->version_guid, s); }

EXPORT void MIMaterial_GetName(Record *r, uint16_t *s) { to_utf16(r->name, s); }
EXPORT void MIMaterial_GetDatabaseKey(Record *r, uint16_t *s) { to_utf16(r->database_key, s); }
EXPORT int MIMaterial_GetRecordHistoryIdentity(Record *r) { return r->identity; }
EXPORT int MIMaterial_GetRecordHistoryGuid(Record *r, uint16_t *s) { return to_utf16(r->history_guid, s); }
EXPORT int MIMaterial_GetRecordVersionGuid(Record *r, uint16_t *s) { return to_utf16(r->version_guid, s); }

/* The data file holds its values in the unit system the callers ask for, "Metric (Consistent)". */
EXPORT double MIMaterial_GetDensity(Record *r, const uint16_t *units) { return r->values[DENSITY]; }
EXPORT double MIMaterial_GetYoungsModulus(Record *r, const uint16_t *units) { return r->values[YOUNGS_MODULUS]; }
EXPORT double MIMaterial_GetPoissonsRatio(Record *r, const uint16_t *units) { return r->values[POISSONS_RATIO]; }
EXPORT double MIMaterial_GetYieldStrength(Record *r, const uint16_t *units) { return r->values[YIELD_STRENGTH]; }
EXPORT double MIMaterial_GetTensileStrength(Record *r, const uint16_t *units) { return r->values[TENSILE_STRENGTH]; }
EXPORT double MIMaterial_GetThermalConductivity(Record *r, const uint16_t *units) { return r->values[THERMAL_CONDUCTIVITY]; }
EXPORT double MIMaterial_GetThermalExpansionCoefficient(Record *r, const uint16_t *units) { return r->values[THERMAL_EXPANSION]; }
EXPORT double MIMaterial_GetSpecificHeatCapacity(Record *r, const uint16_t *units) { return r->values[SPECIFIC_HEAT]; }

/* ---------- node lists ---------- */

static void add_to_list(NodeList *list, Node *node)
{
    list->nodes = realloc(list->nodes, sizeof(Node *) * (list->count + 1));
    list->nodes[list->count++] = node;
}

static void free_list(NodeList *list)
{
    if (list) free(list->nodes);
    free(list);
}

EXPORT NodeList *BOMNodeList_CreateNewOpaqueBomNodeList(void) { return calloc(1, sizeof(NodeList)); }
EXPORT void BOMNodeList_AddNodeToOpaqueList(NodeList *list, Node *node) { add_to_list(list, node); }
EXPORT Node *BOMNodeList_EnumerateBomNodes(NodeList *list, int index)
{
    return list && index >= 0 && index < list->count ? list->nodes[index] : NULL;
}

/* ---------- observers and the sync state ---------- */

static int outstanding(Gateway *g)
{
    int n = 0;
    for (Bridge *b = g->bridges; b; b = b->next) if (b->observer) n += b->outstanding;
    return n;
}

static void settle(Gateway *g)
{
    if (!g->frozen && outstanding(g) == 0) g->state = UP_TO_DATE;
    pthread_cond_broadcast(&changed);
}

/* Queues a callback for every registered observer; all but a notification await an acknowledgement. */
static void send(Gateway *g, int kind, Node *node, Record *record, NodeList *nodes)
{
    for (Bridge *b = g->bridges; b; b = b->next) {
        if (!b->observer) continue;
        Command *c = calloc(1, sizeof *c);
        c->kind = kind;
        c->node = node;
        c->record = record;
        if (nodes) {
            c->nodes = calloc(1, sizeof(NodeList));
            for (int i = 0; i < nodes->count; i++) add_to_list(c->nodes, nodes->nodes[i]);
        }
        if (b->tail) b->tail->next = c; else b->head = c;
        b->tail = c;
        if (kind != SEND_NOTIFY) b->outstanding++;
    }
    pthread_cond_broadcast(&changed);
}

/* A change by the host: sent to the observers once updates are no longer frozen. */
static void host_changed(Gateway *g)
{
    if (g->frozen) return;
    g->state = UPDATE_IN_PROGRESS;
    if (g->selection_touched) send(g, SEND_SELECT, NULL, NULL, NULL);
    if (g->active_touched && g->active) send(g, SEND_ACTIVATE, g->active, NULL, NULL);
    g->selection_touched = g->active_touched = 0;
    settle(g);
}

static Bridge *find_bridge(Gateway *g, Bridge *bridge)
{
    Bridge *b = g->bridges;
    while (b && b != bridge) b = b->next;
    return b;
}

EXPORT void BillOfMaterials_AddObserver(Handle *bom, Bridge *observer)
{
    pthread_mutex_lock(&lock);
    Bridge *b = find_bridge(bom->gateway, observer);
    if (b) b->observer = 1;
    pthread_mutex_unlock(&lock);
}

EXPORT void BillOfMaterials_RemoveObserver(Handle *bom, Bridge *observer)
{
    pthread_mutex_lock(&lock);
    Bridge *b = find_bridge(bom->gateway, observer);
    if (b) b->observer = b->outstanding = 0;
    settle(bom->gateway);
    pthread_mutex_unlock(&lock);
}

EXPORT void BillOfMaterials_SetObserverSyncCompleted(Handle *bom, Bridge *observer)
{
    pthread_mutex_lock(&lock);
    Bridge *b = find_bridge(bom->gateway, observer);
    if (b && b->observer && b->outstanding > 0) {
        b->outstanding--;
        settle(bom->gateway);
    }
    pthread_mutex_unlock(&lock);
}

EXPORT int BillOfMaterials_GetSyncState(Handle *bom)
{
    pthread_mutex_lock(&lock);
    int state = bom->gateway->state;
    pthread_mutex_unlock(&lock);
    return state;
}

EXPORT void BillOfMaterials_SetFreezeUpdates(Handle *bom, int freeze)
{
    pthread_mutex_lock(&lock);
    Gateway *g = bom->gateway;
    if (freeze) {
        g->frozen++;
        g->state = UPDATE_IN_PROGRESS;
    } else if (g->frozen > 0) {
        g->frozen--;
        host_changed(g);
    }
    pthread_mutex_unlock(&lock);
}

/* ---------- the bill of materials ---------- */

static void walk(Node **nodes, int count, void (*visit)(Node *, int, void *), int depth, void *data)
{
    for (int i = 0; i < count; i++) {
        visit(nodes[i], depth, data);
        walk(nodes[i]->children, nodes[i]->child_count, visit, depth + 1, data);
    }
}

static void unselect(Node *node, int depth, void *data) { node->selected = 0; }

static void collect_selected(Node *node, int depth, void *data)
{
    NodeList *list = data;
    for (int i = 0; i < list->count; i++) if (list->nodes[i] == node) return;
    if (node->selected) add_to_list(list, node);
}

static Node *new_node(Gateway *g, char *name)
{
    Node *n = calloc(1, sizeof *n);
    n->gateway = g;
    n->name = name;
    g->nodes = realloc(g->nodes, sizeof(Node *) * (g->node_count + 1));
    g->nodes[g->node_count++] = n;
    return n;
}

EXPORT Node *AllocateNewBOMNode(const uint16_t *name, const uint16_t *units, Handle *bom, int type)
{
    char *n = from_utf16(name);
    pthread_mutex_lock(&lock);
    Node *node = new_node(bom->gateway, n);
    node->unit_system = from_utf16(units);
    node->volume_unit = copy_text("");
    node->type = type;
    pthread_mutex_unlock(&lock);
    return node;
}

/* Copies the node's own data, not its children. */
EXPORT Node *BOMNode_CopyNode(Node *node, const uint16_t *new_name)
{
    char *n = from_utf16(new_name);
    pthread_mutex_lock(&lock);
    Node *copy = new_node(node->gateway, n);
    Node keep = *copy;
    *copy = *node;
    copy->name = keep.name;
    copy->children = NULL;
    copy->child_count = 0;
    copy->unit_system = copy_text(node->unit_system);
    copy->volume_unit = copy_text(node->volume_unit);
    copy->properties = malloc(sizeof(Property) * (node->property_count + 1));
    for (int i = 0; i < node->property_count; i++) {
        copy->properties[i] = node->properties[i];
        copy->properties[i].label = copy_text(node->properties[i].label);
        copy->properties[i].text = copy_text(node->properties[i].text);
    }
    pthread_mutex_unlock(&lock);
    return copy;
}

EXPORT void AddNodeToBOMNode(Node *parent, Node *child)
{
    pthread_mutex_lock(&lock);
    parent->children = realloc(parent->children, sizeof(Node *) * (parent->child_count + 1));
    parent->children[parent->child_count++] = child;
    pthread_mutex_unlock(&lock);
}

EXPORT void AddNodeToBOM(Handle *bom, Node *node)
{
    pthread_mutex_lock(&lock);
    Gateway *g = bom->gateway;
    g->roots = realloc(g->roots, sizeof(Node *) * (g->root_count + 1));
    g->roots[g->root_count++] = node;
    pthread_mutex_unlock(&lock);
}

/* The nodes stay allocated until the Gateway is destroyed: the host may still hold them. */
EXPORT void ClearBomNodes(Handle *bom)
{
    pthread_mutex_lock(&lock);
    bom->gateway->root_count = 0;
    bom->gateway->active = NULL;
    pthread_mutex_unlock(&lock);
}

EXPORT void *BOMNode_GetNameString(Node *node, uint16_t *s)
{
    pthread_mutex_lock(&lock);
    to_utf16(node->name, s);
    pthread_mutex_unlock(&lock);
    return s;
}

EXPORT void *BOMNode_GetHiddenData(Node *node) { return node->hidden_data; }
EXPORT void BOMNode_SetHiddenData(Node *node, void *data) { node->hidden_data = data; }

EXPORT void BOMNode_SetValue(Node *node, double value, const uint16_t *unit)
{
    char *u = from_utf16(unit);
    pthread_mutex_lock(&lock);
    free(node->volume_unit);
    node->volume = value;
    node->volume_unit = u;
    pthread_mutex_unlock(&lock);
}

EXPORT Node *BOMNode_SetSelection(Node *node, int selected)
{
    pthread_mutex_lock(&lock);
    node->selected = selected != 0;
    node->gateway->selection_touched = 1;
    host_changed(node->gateway);
    pthread_mutex_unlock(&lock);
    return node;
}

EXPORT int BOMNode_GetSelection(Node *node)
{
    pthread_mutex_lock(&lock);
    int selected = node->selected;
    pthread_mutex_unlock(&lock);
    return selected;
}

/* Both setters return the record that was assigned before. */
EXPORT Record *BOMNode_SetMaterial(Node *node, Record *material, int model_id)
{
    pthread_mutex_lock(&lock);
    Record *before = node->material;
    node->material = material;
    node->model_id = model_id;
    pthread_mutex_unlock(&lock);
    return before;
}

EXPORT Record *BOMNode_SetProcess(Node *node, Record *process)
{
    pthread_mutex_lock(&lock);
    Record *before = node->process;
    node->process = process;
    pthread_mutex_unlock(&lock);
    return before;
}

EXPORT Record *BOMNode_GetMaterialAssignment(Node *node) { return node->material; }
EXPORT Record *BOMNode_GetProcess(Node *node) { return node->process; }

EXPORT int BOMNode_GetNextPropertyIter(Node *node, int iter)
{
    return iter + 1 < node->property_count ? iter + 1 : -1;
}

EXPORT void BOMNode_GetPropertyName(Node *node, int iter, uint16_t *s) { to_utf16(node->properties[iter].label, s); }
EXPORT int BOMNode_GetPropertyType(Node *node, int iter) { return node->properties[iter].type; }
EXPORT double BOMNode_GetPropertyDouble(Node *node, int iter) { return node->properties[iter].number; }
EXPORT uint8_t BOMNode_GetPropertyBoolean(Node *node, int iter) { return node->properties[iter].number != 0; }
EXPORT void BOMNode_GetPropertyText(Node *node, int iter, uint16_t *s) { to_utf16(node->properties[iter].text, s); }

EXPORT void BillOfMaterials_ClearHighlights(Handle *bom)
{
    pthread_mutex_lock(&lock);
    Gateway *g = bom->gateway;
    walk(g->roots, g->root_count, unselect, 0, NULL);
    g->selection_touched = 1;
    host_changed(g);
    pthread_mutex_unlock(&lock);
}

/* Selects exactly the listed nodes; the list is the Gateway's from now on. */
EXPORT void SetHighlightedNodesInBOM(Handle *bom, NodeList *list)
{
    pthread_mutex_lock(&lock);
    Gateway *g = bom->gateway;
    walk(g->roots, g->root_count, unselect, 0, NULL);
    for (int i = 0; i < list->count; i++) list->nodes[i]->selected = 1;
    g->selection_touched = 1;
    host_changed(g);
    pthread_mutex_unlock(&lock);
    free_list(list);
}

EXPORT void BillOfMaterials_SetActiveBomNode(Handle *bom, Node *node)
{
    pthread_mutex_lock(&lock);
    bom->gateway->active = node;
    bom->gateway->active_touched = 1;
    host_changed(bom->gateway);
    pthread_mutex_unlock(&lock);
}

EXPORT void BillOfMaterials_SetProductionVolume(Handle *bom, int volume)
{
    pthread_mutex_lock(&lock);
    bom->gateway->production_volume = volume;
    pthread_mutex_unlock(&lock);
}

static void set_available(Handle *bom, int available)
{
    pthread_mutex_lock(&lock);
    bom->gateway->available = available;
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
}

EXPORT void BillOfMaterials_SetBOMAvailable(Handle *bom) { set_available(bom, 1); }
EXPORT void BillOfMaterials_SetBOMUnavailable(Handle *bom) { set_available(bom, 0); }

/* ---------- the Gateway, its bridges and its command queue ---------- */

EXPORT int MakeGateway(void *(*factory)(void *gateway), const uint16_t *name, const uint16_t *identifier)
{
    pthread_mutex_lock(&lock);
    if (current) {
        pthread_mutex_unlock(&lock);
        return 1;
    }
    Gateway *g = calloc(1, sizeof *g);
    g->bill_of_materials.gateway = g->command_queue.gateway = g;
    g->application_name = from_utf16(name);
    g->application_identifier = from_utf16(identifier);
    g->state = UP_TO_DATE;
    load_catalogue(g);
    current = g;
    pthread_mutex_unlock(&lock);
    return factory(g) ? 0 : 2;
}

EXPORT Handle *GetBillOfMaterialsFromGateway(Gateway *g) { return &g->bill_of_materials; }
EXPORT Handle *GetCommandQueueFromGateway(Gateway *g) { return &g->command_queue; }

EXPORT void DestroyGateway(Gateway *g)
{
    pthread_mutex_lock(&lock);
    while (g->bridges) {
        Bridge *b = g->bridges;
        g->bridges = b->next;
        while (b->head) {
            Command *c = b->head;
            b->head = c->next;
            free_list(c->nodes);
            free(c);
        }
        free(b->application_name);
        free(b);
    }
    for (int i = 0; i < g->node_count; i++) {
        Node *n = g->nodes[i];
        for (int p = 0; p < n->property_count; p++) { free(n->properties[p].label); free(n->properties[p].text); }
        free(n->properties); free(n->children); free(n->name); free(n->unit_system); free(n->volume_unit); free(n);
    }
    for (int i = 0; i < g->record_count; i++) { free_record_texts(g->records[i]); free(g->records[i]); }
    for (int i = 0; i < g->catalogue_count; i++) free_record_texts(&g->catalogue[i]);
    free(g->nodes); free(g->records); free(g->catalogue); free(g->roots);
    free(g->application_name); free(g->application_identifier);
    if (current == g) current = NULL;
    free(g);
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
}

EXPORT Bridge *BuildHostBridge(const Callbacks *callbacks, const char *application_name, void (*runner)(void), Gateway *g)
{
    Bridge *b = calloc(1, sizeof *b);
    b->gateway = g;
    b->callbacks = *callbacks;
    b->application_name = copy_text(application_name);
    b->runner = runner;
    pthread_mutex_lock(&lock);
    b->next = g->bridges;
    g->bridges = b;
    pthread_mutex_unlock(&lock);
    return b;
}

EXPORT int RegisterWithQueue(Bridge *b, Handle *queue)
{
    pthread_mutex_lock(&lock);
    b->subscriber = ++queue->gateway->last_subscriber;
    pthread_mutex_unlock(&lock);
    return b->subscriber;
}

static void *run_bridge(void *bridge)
{
    ((Bridge *)bridge)->runner();
    return NULL;
}

EXPORT void StartBridge(Bridge *b)
{
    pthread_mutex_lock(&lock);
    b->stopped = 0;
    b->started = pthread_create(&b->thread, NULL, run_bridge, b) == 0;
    pthread_mutex_unlock(&lock);
}

/* Ends the runner: a pop that is waiting returns, and this waits for the thread to end. */
EXPORT void StopBridge(Bridge *b)
{
    pthread_mutex_lock(&lock);
    int started = b->started;
    b->stopped = 1;
    b->started = 0;
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
    if (started) pthread_join(b->thread, NULL);
}

static void deadline_in(struct timespec *t, long milliseconds)
{
    clock_gettime(CLOCK_REALTIME, t);
    t->tv_sec += milliseconds / 1000;
    t->tv_nsec += (milliseconds % 1000) * 1000000L;
    if (t->tv_nsec >= 1000000000L) { t->tv_sec++; t->tv_nsec -= 1000000000L; }
}

/* Waits up to wait_time ms (-1: until a command comes or the bridge stops). */
EXPORT Command *PopCommandOffQueue(Handle *queue, int subscriber, int wait_time)
{
    struct timespec until;
    Command *c = NULL;
    deadline_in(&until, wait_time < 0 ? 0 : wait_time);
    pthread_mutex_lock(&lock);
    Bridge *b = queue->gateway->bridges;
    while (b && b->subscriber != subscriber) b = b->next;
    while (b && !b->stopped && !b->head) {
        if (wait_time < 0) pthread_cond_wait(&changed, &lock);
        else if (pthread_cond_timedwait(&changed, &lock, &until) == ETIMEDOUT) break;
    }
    if (b && !b->stopped && b->head) {
        c = b->head;
        b->head = c->next;
        if (!b->head) b->tail = NULL;
    }
    pthread_mutex_unlock(&lock);
    return c;
}

/* The host's way to command the Gateway. */
EXPORT void *PushCommandOntoQueue(Handle *queue, int command_id, int wait_time)
{
    pthread_mutex_lock(&lock);
    if (command_id == SHOW_COMMAND) queue->gateway->shown = 1;
    pthread_mutex_unlock(&lock);
    return NULL;
}

/* Calls the host callback that the command names, with no lock held, then frees the command. */
EXPORT void HandleCommandOnHost(Command *c, Bridge *b)
{
    if (!c) return;
    void *model = &b->gateway->bill_of_materials;
    switch (c->kind) {
    case SEND_SELECT: b->callbacks.select(model); break;
    case SEND_ACTIVATE: b->callbacks.activate_node(c->node); break;
    case SEND_ASSIGN: b->callbacks.assign(c->record, c->nodes); break;
    case SEND_PROCESS: b->callbacks.assign_process(c->nodes); break;
    case SEND_PROPERTIES: b->callbacks.update_part_properties(c->nodes); break;
    case SEND_NOTIFY: b->callbacks.notify(model); break;
    }
    free_list(c->nodes);
    free(c);
}

/* ---------- the Gateway's window ---------- */

EXPORT int64_t GetWebkitHwnd(void)
{
    pthread_mutex_lock(&lock);
    int64_t handle = (int64_t)(intptr_t)current;
    pthread_mutex_unlock(&lock);
    return handle;
}

EXPORT void RedrawGatewayWindow(int64_t handle)
{
    pthread_mutex_lock(&lock);
    if (current && handle == (int64_t)(intptr_t)current) current->redraws++;
    pthread_mutex_unlock(&lock);
}

/* Waits, bounded, with the lock held, until ready(g) or the Gateway is gone. */
static int await(Gateway *g, int (*ready)(Gateway *))
{
    struct timespec until;
    deadline_in(&until, WAIT_SECONDS * 1000L);
    while (current == g && !ready(g))
        if (pthread_cond_timedwait(&changed, &lock, &until) == ETIMEDOUT) break;
    return current == g;
}

static int is_available(Gateway *g) { return g->available; }
static int is_acknowledged(Gateway *g) { return outstanding(g) == 0; }

static void print_node(Node *n, int depth, void *active)
{
    say("%*s%s [%s]", depth * 2, "", n->name, n->type == 0 ? "assembly" : "part");
    if (n->volume_unit && n->volume_unit[0]) say(" %g %s", n->volume, n->volume_unit);
    if (n->material) say(" material=%s", n->material->name);
    if (n->process) say(" process=%s", n->process->name);
    for (int i = 0; i < n->property_count; i++) {
        Property *p = &n->properties[i];
        if (p->type == PROPERTY_TEXT) say(" %s=%s", p->label, p->text);
        else if (p->type == PROPERTY_BOOLEAN) say(" %s=%s", p->label, p->number ? "true" : "false");
        else say(" %s=%g", p->label, p->number);
    }
    say("%s%s\n", n->selected ? " (selected)" : "", n == active ? " (active)" : "");
}

typedef struct Search { const char *name; NodeList found; } Search;

static void match_name(Node *node, int depth, void *data)
{
    Search *s = data;
    if (!strcmp(node->name, s->name)) add_to_list(&s->found, node);
}

static void set_property(Node *n, const char *label, const char *value)
{
    char *end;
    double number = strtod(value, &end);
    Property *p = NULL;
    for (int i = 0; i < n->property_count && !p; i++) if (!strcmp(n->properties[i].label, label)) p = &n->properties[i];
    if (!p) {
        n->properties = realloc(n->properties, sizeof(Property) * (n->property_count + 1));
        p = &n->properties[n->property_count++];
        p->label = copy_text(label);
    } else {
        free(p->text);
    }
    p->text = NULL;
    p->number = 0;
    if (!strcmp(value, "true") || !strcmp(value, "false")) {
        p->type = PROPERTY_BOOLEAN;
        p->number = value[0] == 't';
    } else if (*value && !*end) {
        p->type = PROPERTY_DOUBLE;
        p->number = number;
    } else {
        p->type = PROPERTY_TEXT;
        p->text = copy_text(value);
    }
}

static void window_command(Gateway *g, char *verb, char *rest)
{
    NodeList selected = {0};
    walk(g->roots, g->root_count, collect_selected, 0, &selected);
    if (!strcmp(verb, "view")) {
        int observers = 0;
        for (Bridge *b = g->bridges; b; b = b->next) observers += b->observer;
        if (observers) {
            g->state = WAITING_FOR_OBSERVERS;
            send(g, SEND_SELECT, NULL, NULL, NULL);
            if (!await(g, is_acknowledged)) return;
        }
        walk(g->roots, g->root_count, print_node, 0, g->active);
        say("production volume: %d\nwindow: %s, redrawn %d times\n", g->production_volume, g->shown ? "shown" : "hidden", g->redraws);
    } else if (!strcmp(verb, "select") || !strcmp(verb, "activate")) {
        Search s = {0};
        NodeList chosen = {0};
        for (char *save, *name = strtok_r(rest, " ", &save); name; name = strtok_r(NULL, " ", &save)) {
            s.name = name;
            s.found.count = 0;
            walk(g->roots, g->root_count, match_name, 0, &s);
            if (!s.found.count) { say("error: no node named '%s'\n", name); goto done; }
            for (int i = 0; i < s.found.count; i++) add_to_list(&chosen, s.found.nodes[i]);
        }
        if (verb[0] == 's') {
            walk(g->roots, g->root_count, unselect, 0, NULL);
            for (int i = 0; i < chosen.count; i++) chosen.nodes[i]->selected = 1;
            send(g, SEND_SELECT, NULL, NULL, NULL);
            say("selected %d node(s)\n", chosen.count);
        } else if (chosen.count) {
            g->active = chosen.nodes[0];
            send(g, SEND_ACTIVATE, g->active, NULL, NULL);
            say("active: %s\n", g->active->name);
        } else {
            say("error: activate needs a node name\n");
        }
        await(g, is_acknowledged);
done:
        free(s.found.nodes);
        free(chosen.nodes);
    } else if (!strcmp(verb, "assign") || !strcmp(verb, "process")) {
        int material = verb[0] == 'a';
        Record *r = find_in_catalogue(g, material ? MATERIAL_RECORD : PROCESS_RECORD, rest);
        if (!r) say("error: no %s named '%s'\n", verb[0] == 'a' ? "material" : "process", rest);
        else if (!selected.count) say("error: nothing is selected\n");
        else {
            Record *record = make_record(g, r, "");
            for (int i = 0; i < selected.count; i++) {
                if (material) { selected.nodes[i]->material = record; selected.nodes[i]->model_id = 0; }
                else selected.nodes[i]->process = record;
            }
            send(g, material ? SEND_ASSIGN : SEND_PROCESS, NULL, record, &selected);
            say("%s %s given to %d node(s)\n", material ? "material" : "process", r->name, selected.count);
            await(g, is_acknowledged);
        }
    } else if (!strcmp(verb, "property")) {
        char *equals = strchr(rest, '=');
        if (!equals || equals == rest) say("error: property takes LABEL=VALUE\n");
        else if (!selected.count) say("error: nothing is selected\n");
        else {
            *equals = 0;
            for (int i = 0; i < selected.count; i++) set_property(selected.nodes[i], rest, equals + 1);
            send(g, SEND_PROPERTIES, NULL, NULL, &selected);
            say("property %s set on %d node(s)\n", rest, selected.count);
            await(g, is_acknowledged);
        }
    } else if (!strcmp(verb, "notify")) {
        send(g, SEND_NOTIFY, NULL, NULL, NULL);
        say("notification sent\n");
    } else {
        say("error: unknown command '%s'\n", verb);
    }
    free(selected.nodes);
}

/*
 * One command typed by the Gateway's user: view, select NAME..., activate NAME, assign MATERIAL,
 * process PROCESS, property LABEL=VALUE, notify. Returns the answer (UTF-8), valid until the next
 * call.
 */
EXPORT const char *GatewayWindow_Command(const char *line)
{
    char *text = copy_text(line);
    text[strcspn(text, "\r\n")] = 0;
    char *verb = text + strspn(text, " ");
    char *rest = verb + strcspn(verb, " ");
    if (*rest) *rest++ = 0;
    rest += strspn(rest, " ");
    pthread_mutex_lock(&lock);
    answer_length = 0;
    say("");
    Gateway *g = current;
    if (!g) say("error: no Gateway\n");
    else if (await(g, is_available) && await(g, is_acknowledged)) window_command(g, verb, rest);
    pthread_mutex_unlock(&lock);
    free(text);
    return answer;
}

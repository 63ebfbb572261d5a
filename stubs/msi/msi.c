/* Stands in for Windows Installer's msi.dll: the read-only database functions the audit calls
 * (MsiOpenDatabaseW, MsiDatabaseOpenViewW, MsiViewExecute, MsiViewFetch, MsiRecordGetStringW,
 * MsiRecordReadStream, MsiCloseHandle), with Windows' uint32 handles, UTF-16LE strings and error
 * codes, handing the work on to libmsi from msitools. It does not open databases for writing
 * (persist other than 0 fails with 87), nor answer a NULL buffer in MsiRecordReadStream. */
#include <libmsi.h>
#include <stdint.h>
#include <string.h>

typedef struct { GObject *object; GInputStream *stream; guint field; } Slot;
static GPtrArray *slots;
G_LOCK_DEFINE_STATIC(slots);

/* Handles are 1-based slot indexes; a closed slot is reused, and slots never move. */
static uint32_t add(gpointer object)
{
    G_LOCK(slots);
    if (!slots) slots = g_ptr_array_new();
    guint i = 0;
    while (i < slots->len && ((Slot *)slots->pdata[i])->object) i++;
    if (i == slots->len) g_ptr_array_add(slots, g_new0(Slot, 1));
    *(Slot *)slots->pdata[i] = (Slot){ object, NULL, 0 };
    G_UNLOCK(slots);
    return i + 1;
}

static Slot *find(uint32_t handle, GType type)
{
    G_LOCK(slots);
    Slot *slot = slots && handle && handle <= slots->len ? slots->pdata[handle - 1] : NULL;
    if (slot && !(slot->object && G_TYPE_CHECK_INSTANCE_TYPE(slot->object, type))) slot = NULL;
    G_UNLOCK(slots);
    return slot;
}

/* LibmsiResultError in order, as Windows error codes. */
static uint32_t code(GError *error, uint32_t fallback)
{
    static const uint32_t codes[] = { 0, 5, 6, 8, 13, 14, 87, 110, 120, 234, 1168, 1246, 1608,
                                      1615, 1616, 1627, 1628, 1629, 1804 };
    uint32_t result = error && error->domain == LIBMSI_RESULT_ERROR && error->code > 0
                      && error->code < (int)G_N_ELEMENTS(codes) ? codes[error->code] : fallback;
    g_clear_error(&error);
    return result;
}

static void quiet(const gchar *domain, GLogLevelFlags level, const gchar *message, gpointer data) {}

uint32_t MsiOpenDatabaseW(const gunichar2 *path, const void *persist, uint32_t *database)
{
    /* msi.dll answers with codes only; libmsi would also print warnings (as for a missing table). */
    static gsize once;
    if (g_once_init_enter(&once))
        g_once_init_leave(&once, g_log_set_handler(NULL, G_LOG_LEVEL_WARNING, quiet, NULL) + 1);
    if (persist) return 87;
    gchar *utf8 = g_utf16_to_utf8(path, -1, NULL, NULL, NULL);
    GError *error = NULL;
    LibmsiDatabase *db = utf8 ? libmsi_database_new(utf8, LIBMSI_DB_FLAGS_READONLY, NULL, &error) : NULL;
    g_free(utf8);
    if (!db) return code(error, 110);
    *database = add(db);
    return 0;
}

uint32_t MsiDatabaseOpenViewW(uint32_t database, const gunichar2 *query, uint32_t *view)
{
    Slot *db = find(database, LIBMSI_TYPE_DATABASE);
    if (!db) return 6;
    gchar *utf8 = g_utf16_to_utf8(query, -1, NULL, NULL, NULL);
    GError *error = NULL;
    LibmsiQuery *q = utf8 ? libmsi_query_new(LIBMSI_DATABASE(db->object), utf8, &error) : NULL;
    g_free(utf8);
    if (!q) return code(error, 1615);
    *view = add(q);
    return 0;
}

uint32_t MsiViewExecute(uint32_t view, uint32_t record)
{
    Slot *q = find(view, LIBMSI_TYPE_QUERY), *r = record ? find(record, LIBMSI_TYPE_RECORD) : NULL;
    if (!q || (record && !r)) return 6;
    GError *error = NULL;
    return libmsi_query_execute(LIBMSI_QUERY(q->object), r ? LIBMSI_RECORD(r->object) : NULL, &error)
           ? 0 : code(error, 1627);
}

uint32_t MsiViewFetch(uint32_t view, uint32_t *record)
{
    Slot *q = find(view, LIBMSI_TYPE_QUERY);
    if (!q) return 6;
    GError *error = NULL;
    LibmsiRecord *r = libmsi_query_fetch(LIBMSI_QUERY(q->object), &error);
    if (!r) return error ? code(error, 1627) : 259;
    *record = add(r);
    return 0;
}

/* *length holds the buffer size in characters; it is set to the value's length without the
 * terminator, and 234 answers a buffer too small for it. */
uint32_t MsiRecordGetStringW(uint32_t record, uint32_t field, gunichar2 *value, uint32_t *length)
{
    Slot *r = find(record, LIBMSI_TYPE_RECORD);
    if (!r) return 6;
    gchar *utf8 = libmsi_record_get_string(LIBMSI_RECORD(r->object), field);
    glong written = 0;
    gunichar2 *utf16 = g_utf8_to_utf16(utf8 ? utf8 : "", -1, NULL, &written, NULL);
    g_free(utf8);
    if (!utf16) return 1627;
    uint32_t size = *length, result = value && size <= (uint32_t)written ? 234 : 0;
    if (value && !result) memcpy(value, utf16, (written + 1) * sizeof(gunichar2));
    *length = written;
    g_free(utf16);
    return result;
}

/* Successive calls read successive chunks of the field's stream; *length 0 marks its end. */
uint32_t MsiRecordReadStream(uint32_t record, uint32_t field, char *buffer, uint32_t *length)
{
    Slot *r = find(record, LIBMSI_TYPE_RECORD);
    if (!r) return 6;
    if (!r->stream || r->field != field)
    {
        g_clear_object(&r->stream);
        r->stream = libmsi_record_get_stream(LIBMSI_RECORD(r->object), field);
        r->field = field;
        if (!r->stream) return 1804;
    }
    gsize read = 0;
    if (!g_input_stream_read_all(r->stream, buffer, *length, &read, NULL, NULL)) return 1627;
    *length = read;
    return 0;
}

uint32_t MsiCloseHandle(uint32_t handle)
{
    if (!handle) return 0;
    Slot *slot = find(handle, G_TYPE_OBJECT);
    if (!slot) return 6;
    G_LOCK(slots);
    GObject *object = slot->object;
    GInputStream *stream = slot->stream;
    *slot = (Slot){ 0 };
    G_UNLOCK(slots);
    g_clear_object(&stream);
    g_object_unref(object);
    return 0;
}

/*
 * Stand-in for ole32.dll on Linux, serving the two calls of Remote.Sync that run there:
 * OleSetClipboard keeps the one data object that is on the OLE clipboard, holding a reference to
 * it as OLE does (null empties it), and OleIsCurrentClipboard tells whether an object is that one.
 * No other program sees the object. Built into libole32.so beside the assembly, where Mono looks
 * for "ole32.dll"; Mono hands a managed IDataObject over as a COM interface pointer.
 */
#include <pthread.h>
#include <stddef.h>

#define S_OK 0
#define S_FALSE 1

typedef struct Unknown Unknown;
typedef struct {
    int (*QueryInterface)(Unknown *self, const void *iid, void **object);
    unsigned int (*AddRef)(Unknown *self);
    unsigned int (*Release)(Unknown *self);
} UnknownVtbl;
struct Unknown { const UnknownVtbl *vtbl; };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Unknown *current;

int OleSetClipboard(Unknown *data)
{
    if (data) data->vtbl->AddRef(data);
    pthread_mutex_lock(&lock);
    Unknown *replaced = current;
    current = data;
    pthread_mutex_unlock(&lock);
    if (replaced) replaced->vtbl->Release(replaced);
    return S_OK;
}

int OleIsCurrentClipboard(Unknown *data)
{
    pthread_mutex_lock(&lock);
    int result = data != NULL && data == current ? S_OK : S_FALSE;
    pthread_mutex_unlock(&lock);
    return result;
}

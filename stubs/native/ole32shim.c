/* Stand-in for ole32's class-object registry, reached through Mono's dllmap: there is no COM
 * runtime here. It keeps each registered class object by CLSID, and CoGetClassObject hands it
 * to a client in this process through the object's own QueryInterface. */
#include <stdint.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

typedef struct IUnknown IUnknown;
typedef struct {
	HRESULT (*QueryInterface)(IUnknown *self, const GUID *iid, void **object);
	uint32_t (*AddRef)(IUnknown *self);
	uint32_t (*Release)(IUnknown *self);
} IUnknownVtbl;
struct IUnknown { const IUnknownVtbl *vtbl; };

#define S_OK 0
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define REGCLS_SUSPENDED 4
#define MAX_CLASSES 64

static struct { GUID clsid; IUnknown *object; uint32_t cookie; int suspended; } classes[MAX_CLASSES];
static uint32_t next_cookie = 1;

HRESULT CoRegisterClassObject(const GUID *clsid, IUnknown *object, uint32_t context, uint32_t flags, uint32_t *cookie)
{
	(void)context;
	if (clsid == NULL || object == NULL || cookie == NULL)
		return E_INVALIDARG;
	for (int i = 0; i < MAX_CLASSES; i++) {
		if (classes[i].object == NULL) {
			object->vtbl->AddRef(object);
			classes[i].clsid = *clsid;
			classes[i].object = object;
			classes[i].cookie = *cookie = next_cookie++;
			classes[i].suspended = (flags & REGCLS_SUSPENDED) != 0;
			return S_OK;
		}
	}
	return E_OUTOFMEMORY;
}

HRESULT CoResumeClassObjects(void)
{
	for (int i = 0; i < MAX_CLASSES; i++)
		classes[i].suspended = 0;
	return S_OK;
}

HRESULT CoRevokeClassObject(uint32_t cookie)
{
	for (int i = 0; i < MAX_CLASSES; i++) {
		if (classes[i].object != NULL && classes[i].cookie == cookie) {
			IUnknown *object = classes[i].object;
			classes[i].object = NULL;
			object->vtbl->Release(object);
			return S_OK;
		}
	}
	return E_INVALIDARG;
}

HRESULT CoGetClassObject(const GUID *clsid, uint32_t context, void *server_info, const GUID *iid, void **object)
{
	(void)context;
	(void)server_info;
	*object = NULL;
	for (int i = 0; i < MAX_CLASSES; i++) {
		if (classes[i].object != NULL && !classes[i].suspended && memcmp(&classes[i].clsid, clsid, sizeof(GUID)) == 0)
			return classes[i].object->vtbl->QueryInterface(classes[i].object, iid, object);
	}
	return REGDB_E_CLASSNOTREG;
}

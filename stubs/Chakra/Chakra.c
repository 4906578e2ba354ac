/* A stand-in for Windows' Chakra JavaScript runtime (JSRT, "Chakra.dll"); it is not part of the game.
 * It holds only the functions that the game's RegionalScript imports, with JSRT's error codes and
 * UTF-16 strings as RegionalScript passes them, and hands the script on to Debian's duktape
 * (package duktape-dev). Chakra.targets builds it with gcc during the game's build into the file
 * that .NET loads for "Chakra.dll" on Linux. */
#include <stdbool.h>
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>
#include <duktape.h>

enum {
	JsNoError = 0,
	JsErrorInvalidArgument = 0x10001,
	JsErrorNullArgument = 0x10002,
	JsErrorNoCurrentContext = 0x10003,
	JsErrorInExceptionState = 0x10004,
	JsErrorRuntimeInUse = 0x10007,
	JsErrorArgumentNotObject = 0x1000C,
	JsErrorOutOfMemory = 0x20001,
	JsErrorScriptException = 0x30001,
	JsErrorScriptCompile = 0x30002
};

/* JsTypedArrayType in JSRT's order, and the size of one element of each. */
static const char *const arrayTypes[] = { "Int8Array", "Uint8Array", "Uint8ClampedArray", "Int16Array",
	"Uint16Array", "Int32Array", "Uint32Array", "Float32Array", "Float64Array" };
static const int elementSizes[] = { 1, 1, 1, 2, 2, 4, 4, 4, 8 };

/* A value handed out stays reachable from the last RING entries of the heap stash's "values" array,
 * as a value on the native stack stays alive in Chakra. An object or string is named by its heap
 * pointer, which holds for as long as the script can reach it (a function looked up once can be
 * called later); a number, boolean, undefined or null by its slot in that ring, as an odd number. */
#define RING 1024

typedef struct Context Context;
typedef struct Runtime {
	duk_context *heap;
	Context *contexts;
	int active;     /* threads on which one of its contexts is current */
	bool exception; /* a script exception waits for JsGetAndClearException */
	unsigned next;  /* the next slot of the ring */
} Runtime;
struct Context {
	Runtime *runtime;
	duk_context *duk; /* a duktape thread with a global object of its own */
	Context *next;
};

/* As in JSRT, each thread has its own current context. */
static _Thread_local Context *current;

static int Enter(duk_context **ctx, bool checkException)
{
	if (!current) return JsErrorNoCurrentContext;
	if (checkException && current->runtime->exception) return JsErrorInExceptionState;
	*ctx = current->duk;
	return JsNoError;
}

/* Pops the value on top of the stack and returns its reference. */
static void *Hand(duk_context *ctx)
{
	unsigned slot = current->runtime->next++ % RING;
	void *heap = duk_get_heapptr(ctx, -1);
	duk_push_heap_stash(ctx);
	duk_get_prop_string(ctx, -1, "values");
	duk_dup(ctx, -3);
	duk_put_prop_index(ctx, -2, slot);
	duk_pop_3(ctx);
	return heap ? heap : (void *)(((uintptr_t)slot << 1) | 1);
}

static void Push(duk_context *ctx, void *value)
{
	if (!((uintptr_t)value & 1)) { duk_push_heapptr(ctx, value); return; }
	duk_push_heap_stash(ctx);
	duk_get_prop_string(ctx, -1, "values");
	duk_get_prop_index(ctx, -1, (duk_uarridx_t)((uintptr_t)value >> 1));
	duk_remove(ctx, -2);
	duk_remove(ctx, -2);
}

/* Keeps the error on top of the stack as the runtime's pending exception. */
static int Throw(duk_context *ctx, int code)
{
	duk_push_heap_stash(ctx);
	duk_dup(ctx, -2);
	duk_put_prop_string(ctx, -2, "exception");
	duk_pop_2(ctx);
	current->runtime->exception = true;
	return code;
}

static size_t Length(const uint16_t *text)
{
	size_t n = 0;
	while (text[n]) n++;
	return n;
}

/* Pushes UTF-16 text in duktape's own string form, CESU-8: every UTF-16 unit on its own, as
 * JavaScript counts them. */
static void PushText(duk_context *ctx, const uint16_t *text, size_t length)
{
	unsigned char *out = duk_push_fixed_buffer(ctx, length * 3 + 1);
	size_t n = 0;
	for (size_t i = 0; i < length; i++) {
		unsigned u = text[i];
		if (u < 0x80) out[n++] = (unsigned char)u;
		else if (u < 0x800) { out[n++] = 0xC0 | u >> 6; out[n++] = 0x80 | (u & 0x3F); }
		else { out[n++] = 0xE0 | u >> 12; out[n++] = 0x80 | (u >> 6 & 0x3F); out[n++] = 0x80 | (u & 0x3F); }
	}
	duk_push_lstring(ctx, (const char *)out, n);
	duk_remove(ctx, -2);
}

/* Decodes duktape's string form (CESU-8, or UTF-8 for a character read from source beyond the
 * BMP) into UTF-16 units: returns how many, and writes them when out is given. */
static size_t Utf16(const unsigned char *s, size_t n, uint16_t *out)
{
	size_t units = 0;
	for (size_t i = 0; i < n;) {
		unsigned c = s[i++], extra = c < 0x80 ? 0 : c < 0xE0 ? 1 : c < 0xF0 ? 2 : 3;
		c &= extra == 0 ? 0x7F : extra == 1 ? 0x1F : extra == 2 ? 0x0F : 0x07;
		for (; extra > 0 && i < n; extra--) c = c << 6 | (s[i++] & 0x3F);
		if (c > 0xFFFF) {
			if (out) { out[units] = 0xD800 | (c - 0x10000) >> 10; out[units + 1] = 0xDC00 | (c & 0x3FF); }
			units += 2;
		} else {
			if (out) out[units] = (uint16_t)c;
			units++;
		}
	}
	return units;
}

int JsCreateRuntime(unsigned attributes, void *threadService, Runtime **runtime)
{
	(void)attributes; (void)threadService;
	if (!runtime) return JsErrorNullArgument;
	Runtime *rt = calloc(1, sizeof *rt);
	if (!rt || !(rt->heap = duk_create_heap_default())) { free(rt); return JsErrorOutOfMemory; }
	duk_push_heap_stash(rt->heap);
	duk_push_array(rt->heap);
	duk_put_prop_string(rt->heap, -2, "values");
	duk_push_object(rt->heap);
	duk_put_prop_string(rt->heap, -2, "names");
	duk_push_array(rt->heap);
	duk_put_prop_string(rt->heap, -2, "contexts");
	duk_pop(rt->heap);
	*runtime = rt;
	return JsNoError;
}

int JsCreateContext(Runtime *runtime, Context **context)
{
	if (!runtime) return JsErrorInvalidArgument;
	if (!context) return JsErrorNullArgument;
	Context *c = calloc(1, sizeof *c);
	if (!c) return JsErrorOutOfMemory;
	duk_context *heap = runtime->heap;
	duk_push_heap_stash(heap);
	duk_get_prop_string(heap, -1, "contexts");
	duk_push_thread_new_globalenv(heap);
	c->duk = duk_get_context(heap, -1);
	duk_put_prop_index(heap, -2, (duk_uarridx_t)duk_get_length(heap, -2));
	duk_pop_2(heap);
	c->runtime = runtime;
	c->next = runtime->contexts;
	runtime->contexts = c;
	*context = c;
	return JsNoError;
}

int JsSetCurrentContext(Context *context)
{
	/* A runtime is current on one thread at a time. */
	if (context && context->runtime->active && !(current && current->runtime == context->runtime))
		return JsErrorRuntimeInUse;
	if (current) current->runtime->active--;
	if (context) context->runtime->active++;
	current = context;
	return JsNoError;
}

int JsDisposeRuntime(Runtime *runtime)
{
	if (!runtime) return JsErrorInvalidArgument;
	if (runtime->active) return JsErrorRuntimeInUse;
	while (runtime->contexts) {
		Context *c = runtime->contexts;
		runtime->contexts = c->next;
		free(c);
	}
	duk_destroy_heap(runtime->heap);
	free(runtime);
	return JsNoError;
}

/* Runs the script as global code; the result is its completion value. */
int JsRunScript(const uint16_t *script, uintptr_t sourceContext, const uint16_t *sourceUrl, void **result)
{
	(void)sourceContext;
	duk_context *ctx;
	int code = Enter(&ctx, true);
	if (code) return code;
	if (!script || !sourceUrl) return JsErrorNullArgument;
	PushText(ctx, script, Length(script));
	PushText(ctx, sourceUrl, Length(sourceUrl));
	if (duk_pcompile(ctx, 0)) return Throw(ctx, JsErrorScriptCompile);
	if (duk_pcall(ctx, 0)) return Throw(ctx, JsErrorScriptException);
	if (result) *result = Hand(ctx);
	else duk_pop(ctx);
	return JsNoError;
}

int JsGetAndClearException(void **error)
{
	if (!current) return JsErrorNoCurrentContext;
	if (!error) return JsErrorNullArgument;
	if (!current->runtime->exception) return JsErrorInvalidArgument;
	duk_context *ctx = current->duk;
	duk_push_heap_stash(ctx);
	duk_get_prop_string(ctx, -1, "exception");
	duk_del_prop_string(ctx, -2, "exception");
	duk_remove(ctx, -2);
	current->runtime->exception = false;
	*error = Hand(ctx);
	return JsNoError;
}

static duk_ret_t ToString(duk_context *ctx, void *udata)
{
	(void)udata;
	duk_to_string(ctx, -1);
	return 1;
}

int JsConvertValueToString(void *value, void **result)
{
	duk_context *ctx;
	int code = Enter(&ctx, true);
	if (code) return code;
	if (!value) return JsErrorInvalidArgument;
	if (!result) return JsErrorNullArgument;
	Push(ctx, value);
	if (duk_safe_call(ctx, ToString, NULL, 1, 1)) return Throw(ctx, JsErrorScriptException);
	*result = Hand(ctx);
	return JsNoError;
}

/* The UTF-16 copy is kept in the ring beside the values, so it lives as long as a value would. */
int JsStringToPointer(void *value, const uint16_t **buffer, size_t *length)
{
	duk_context *ctx;
	int code = Enter(&ctx, false);
	if (code) return code;
	if (!value) return JsErrorInvalidArgument;
	if (!buffer || !length) return JsErrorNullArgument;
	Push(ctx, value);
	if (!duk_is_string(ctx, -1)) { duk_pop(ctx); return JsErrorInvalidArgument; }
	duk_size_t n;
	const unsigned char *s = (const unsigned char *)duk_get_lstring(ctx, -1, &n);
	size_t units = Utf16(s, n, NULL);
	uint16_t *out = duk_push_fixed_buffer(ctx, units * 2 + 2);
	Utf16(s, n, out);
	out[units] = 0;
	Hand(ctx);
	duk_pop(ctx);
	*buffer = out;
	*length = units;
	return JsNoError;
}

int JsPointerToString(const uint16_t *text, size_t length, void **value)
{
	duk_context *ctx;
	int code = Enter(&ctx, true);
	if (code) return code;
	if ((!text && length) || !value) return JsErrorNullArgument;
	PushText(ctx, text, length);
	*value = Hand(ctx);
	return JsNoError;
}

int JsGetGlobalObject(void **global)
{
	duk_context *ctx;
	int code = Enter(&ctx, true);
	if (code) return code;
	if (!global) return JsErrorNullArgument;
	duk_push_global_object(ctx);
	*global = Hand(ctx);
	return JsNoError;
}

/* A property id is the interned name string, kept alive for the runtime's life in the stash. */
int JsGetPropertyIdFromName(const uint16_t *name, void **property)
{
	duk_context *ctx;
	int code = Enter(&ctx, true);
	if (code) return code;
	if (!name || !property) return JsErrorNullArgument;
	PushText(ctx, name, Length(name));
	duk_push_heap_stash(ctx);
	duk_get_prop_string(ctx, -1, "names");
	duk_dup(ctx, -3);
	duk_dup(ctx, -4);
	duk_put_prop(ctx, -3);
	*property = duk_get_heapptr(ctx, -3);
	duk_pop_3(ctx);
	return JsNoError;
}

static duk_ret_t Put(duk_context *ctx, void *udata)
{
	(void)udata;
	duk_put_prop(ctx, -3);
	return 0;
}

/* A write that fails throws, as under strict rules; the game asks for nothing else. */
int JsSetProperty(void *object, void *property, void *value, bool useStrictRules)
{
	(void)useStrictRules;
	duk_context *ctx;
	int code = Enter(&ctx, true);
	if (code) return code;
	if (!object || !property || !value) return JsErrorInvalidArgument;
	Push(ctx, object);
	if (!duk_is_object(ctx, -1)) { duk_pop(ctx); return JsErrorArgumentNotObject; }
	duk_push_heapptr(ctx, property);
	Push(ctx, value);
	if (duk_safe_call(ctx, Put, NULL, 3, 1)) return Throw(ctx, JsErrorScriptException);
	duk_pop(ctx);
	return JsNoError;
}

/* Leaves the value's JsTypedArrayType on the stack, or -1 when it is no typed array. */
static duk_ret_t ArrayType(duk_context *ctx, void *udata)
{
	(void)udata;
	int type = -1;
	for (int i = 0; i < 9 && type < 0; i++) {
		duk_get_global_string(ctx, arrayTypes[i]);
		if (duk_instanceof(ctx, -2, -1)) type = i;
		duk_pop(ctx);
	}
	duk_push_int(ctx, type);
	return 1;
}

int JsGetTypedArrayStorage(void *value, uint8_t **buffer, unsigned *bufferLength, int *arrayType, int *elementSize)
{
	duk_context *ctx;
	int code = Enter(&ctx, true);
	if (code) return code;
	if (!value) return JsErrorInvalidArgument;
	if (!buffer || !bufferLength) return JsErrorNullArgument;
	Push(ctx, value);
	duk_dup(ctx, -1);
	if (duk_safe_call(ctx, ArrayType, NULL, 1, 1)) { duk_pop_2(ctx); return JsErrorInvalidArgument; }
	int type = duk_get_int(ctx, -1);
	duk_pop(ctx);
	if (type < 0) { duk_pop(ctx); return JsErrorInvalidArgument; }
	duk_size_t size;
	*buffer = duk_get_buffer_data(ctx, -1, &size);
	*bufferLength = (unsigned)size;
	if (arrayType) *arrayType = type;
	if (elementSize) *elementSize = elementSizes[type];
	duk_pop(ctx);
	return JsNoError;
}

int JsIntToNumber(int number, void **value)
{
	duk_context *ctx;
	int code = Enter(&ctx, true);
	if (code) return code;
	if (!value) return JsErrorNullArgument;
	duk_push_int(ctx, number);
	*value = Hand(ctx);
	return JsNoError;
}

/* arguments[0] is the call's this. */
int JsCallFunction(void *function, void **arguments, unsigned short count, void **result)
{
	duk_context *ctx;
	int code = Enter(&ctx, true);
	if (code) return code;
	if (!function || !arguments || count == 0) return JsErrorInvalidArgument;
	if (!duk_check_stack(ctx, count + 1)) return JsErrorOutOfMemory;
	Push(ctx, function);
	if (!duk_is_function(ctx, -1)) { duk_pop(ctx); return JsErrorInvalidArgument; }
	for (unsigned i = 0; i < count; i++) {
		if (!arguments[i]) { duk_pop_n(ctx, i + 1); return JsErrorInvalidArgument; }
		Push(ctx, arguments[i]);
	}
	if (duk_pcall_method(ctx, count - 1)) return Throw(ctx, JsErrorScriptException);
	if (result) *result = Hand(ctx);
	else duk_pop(ctx);
	return JsNoError;
}

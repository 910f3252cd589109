/*
 * Stand-in for the Windows C runtime (ucrtbase.dll, vcruntime140.dll, msvcp140.dll) and the
 * KERNEL32.dll functions that src/Module1.cs calls, built as one 32-bit library by setup.sh
 * and reached through the dllmap in src/Module1.dll.config. Only the called functions are here.
 */
#include <stdio.h>
#include <stdlib.h>
#include <stdint.h>

/* rand keeps the Windows range 0..32767 (glibc's is wider): the usual linear congruence,
   seeded with 1 as the C runtime is until srand. */
static uint32_t rand_state = 1;

int rand(void)
{
	rand_state = rand_state * 1103515245u + 12345u;
	return (int)((rand_state >> 16) & 0x7fff);
}

/* Encoded pointers are the pointer mixed with a per-process secret, so a stored value is not
   a usable address until it is decoded. */
static uintptr_t pointer_secret;

static uintptr_t secret(void)
{
	if (pointer_secret == 0)
		pointer_secret = ((uintptr_t)&pointer_secret * 2654435761u) | 1u;
	return pointer_secret;
}

void *EncodePointer(void *ptr) { return (void *)((uintptr_t)ptr ^ secret()); }
void *DecodePointer(void *ptr) { return (void *)((uintptr_t)ptr ^ secret()); }

/* operator new, new[] and delete[]. */
void *new(uint32_t size) { return malloc(size ? size : 1); }
void *newArray(uint32_t size) { return malloc(size ? size : 1); }
void deleteArray(void *ptr) { free(ptr); }

/* _cexit: the runtime's cleanup without ending the process; here, flushing the streams. */
void _cexit(void) { fflush(NULL); }
void terminate(void) { abort(); }
void _invalid_parameter_noinfo_noreturn(void) { abort(); }

/* The exception being handled on this thread and its context record. */
static __thread void *current_exception;
static __thread void *current_exception_context;

void **__current_exception(void) { return &current_exception; }
void **__current_exception_context(void) { return &current_exception_context; }

/* std::exception_ptr is two words: the exception object and its reference count block, whose
   first int counts the owners. The last owner frees the block. */
struct exception_ptr { void *object; int *refs; };

void __ExceptionPtrCopy(struct exception_ptr *dest, const struct exception_ptr *source)
{
	*dest = *source;
	if (dest->refs)
		__atomic_add_fetch(dest->refs, 1, __ATOMIC_SEQ_CST);
}

void __ExceptionPtrDestroy(struct exception_ptr *ptr)
{
	if (ptr->refs && __atomic_sub_fetch(ptr->refs, 1, __ATOMIC_SEQ_CST) == 0)
		free(ptr->refs);
	ptr->object = NULL;
	ptr->refs = NULL;
}

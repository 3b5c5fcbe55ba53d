/*
 * Stand-in for kernel32.dll's FlushFileBuffers, which Mono does not have.
 * AlraNix's build compiles it into libkernel32stub.so beside AlraNix.dll, and AlraNix.dll.config
 * maps "kernel32.dll" to it. The handle is the file descriptor that Mono hands over as
 * FileStream.Handle; the file is flushed to disk with fsync. Nonzero means success.
 */
#include <stdint.h>
#include <unistd.h>

int FlushFileBuffers(intptr_t hFile)
{
	return fsync((int)hFile) == 0;
}

/*
 * Stand-in for shell32.dll's SHGetSpecialFolderPath, which Mono does not have.
 * SellaNix's build compiles it into libshell32.so beside SellaNix.exe, where Mono finds it for
 * "shell32.dll". Only the programs menu folder (CSIDL_COMMON_PROGRAMS) is known: it is
 * $XDG_DATA_HOME/applications, else $HOME/.local/share/applications, created when missing.
 * Any other folder gives FALSE.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define CSIDL_COMMON_PROGRAMS 23
#define MAX_PATH 260

int SHGetSpecialFolderPath(void *hwndOwner, char *path, int folder, int create)
{
	const char *data = getenv("XDG_DATA_HOME");
	const char *home = getenv("HOME");
	char *p;

	if (folder != CSIDL_COMMON_PROGRAMS)
		return 0;
	if (data != NULL && *data != '\0')
		snprintf(path, MAX_PATH, "%s/applications", data);
	else
		snprintf(path, MAX_PATH, "%s/.local/share/applications", home != NULL ? home : "");

	for (p = strchr(path + 1, '/'); ; p = strchr(p + 1, '/')) {
		if (p != NULL)
			*p = '\0';
		mkdir(path, 0755);
		if (p == NULL)
			break;
		*p = '/';
	}
	return 1;
}

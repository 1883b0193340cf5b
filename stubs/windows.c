/* A stand-in for Windows, not Windows: the advapi32.dll and kernel32.dll calls that RegCompact
   makes, played on a stand-in PC (see stubs/machine), which is the working directory. Its drive
   table is the file "drives", its accounts the file "accounts", and its hivelist is the one Mono's
   registry keeps there. Mono takes errno as the last Win32 error, so errors are set through it. */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_ALREADY_EXISTS 183
#define ERROR_NO_SUCH_PRIVILEGE 1313
#define ERROR_PRIVILEGE_NOT_HELD 1314
#define ERROR_NONE_MAPPED 1332
#define ERROR_INVALID_SID 1337

#define SE_SHUTDOWN 19
#define SE_BACKUP 17
#define SE_RESTORE 18

typedef struct { int Count, LowPart, HighPart, Attributes; } TOKEN_PRIVILEGES;

static unsigned Enabled;
static char *Keys[1024];

/* Finds the line of a table file that starts with key followed by a space, ignoring case, and
   gives the rest of that line. */
static int FindLine(const char *file, const char *key, char *rest, int size)
{
	char line[1024];
	size_t n = strlen(key);
	FILE *f = fopen(file, "r");
	int found = 0;

	while (f && !found && fgets(line, sizeof line, f))
	{
		if (strncasecmp(line, key, n) == 0 && line[n] == ' ')
		{
			line[strcspn(line, "\r\n")] = 0;
			snprintf(rest, size, "%s", line + n + 1);
			found = 1;
		}
	}
	if (f) fclose(f);
	return found;
}

unsigned GetLogicalDrives(void)
{
	char line[1024];
	unsigned mask = 0;
	FILE *f = fopen("drives", "r");

	while (f && fgets(line, sizeof line, f))
		mask |= 1u << ((line[0] & ~32) - 'A');
	if (f) fclose(f);
	return mask;
}

int QueryDosDevice(const unsigned short *device, unsigned short *path, int length)
{
	char drive[16] = "", rest[1024];
	int i, n;

	for (i = 0; i < 15 && device[i]; i++)
		drive[i] = (char)device[i];
	drive[i] = 0;
	if (!FindLine("drives", drive, rest, sizeof rest))
	{
		errno = ERROR_FILE_NOT_FOUND;
		return 0;
	}
	n = strlen(rest);
	if (n + 2 > length)
	{
		errno = ERROR_INSUFFICIENT_BUFFER;
		return 0;
	}
	for (i = 0; i < n; i++)
		path[i] = (unsigned char)rest[i];
	path[n] = path[n + 1] = 0;
	return n + 2;
}

int GetCurrentProcess(void)
{
	return -1;
}

int OpenProcessToken(int process, int access, int *token)
{
	*token = 1;
	return 1;
}

int LookupPrivilegeValue(const char *system, const char *name, int *luid)
{
	luid[1] = 0;
	luid[0] = strcmp(name, "SeShutdownPrivilege") == 0 ? SE_SHUTDOWN
		: strcmp(name, "SeBackupPrivilege") == 0 ? SE_BACKUP
		: strcmp(name, "SeRestorePrivilege") == 0 ? SE_RESTORE : 0;
	if (luid[0] == 0)
	{
		errno = ERROR_NO_SUCH_PRIVILEGE;
		return 0;
	}
	return 1;
}

int AdjustTokenPrivileges(int token, int disableAll, TOKEN_PRIVILEGES *state, int length, void *previous, void *returned)
{
	if (state->Attributes & 2)
		Enabled |= 1u << state->LowPart;
	return 1;
}

/* Looks the hive up in the hivelist, as Mono's registry writes it, and maps its device path to a
   drive-letter path through the drive table. */
int RegOpenKey(unsigned root, const char *subKey, int *handle)
{
	char want[512], line[1024], device[1024], drive[1024], path[1024];
	const char *rest;
	FILE *f = fopen("LocalMachine/system/currentcontrolset/control/hivelist/values.xml", "r");
	FILE *d;
	int found = 0, i;

	snprintf(want, sizeof want, "<value name=\"%s%s\"", root == 0x80000002 ? "\\REGISTRY\\MACHINE\\" : "\\REGISTRY\\USER\\", subKey);
	while (f && !found && fgets(line, sizeof line, f))
	{
		found = strncasecmp(line, want, strlen(want)) == 0 && line[strlen(want)] == '\n'
			&& fgets(line, sizeof line, f) && strncmp(line, "type=\"string\">", 14) == 0;
	}
	if (f) fclose(f);
	if (!found)
		return ERROR_FILE_NOT_FOUND;
	snprintf(device, sizeof device, "%.*s", (int)strcspn(line + 14, "<"), line + 14);

	found = 0;
	d = fopen("drives", "r");
	while (d && !found && fgets(drive, sizeof drive, d))
	{
		drive[strcspn(drive, "\r\n")] = 0;
		rest = device + strlen(drive + 3);
		found = strncasecmp(device, drive + 3, strlen(drive + 3)) == 0 && *rest == '\\';
	}
	if (d) fclose(d);
	if (!found)
		return ERROR_FILE_NOT_FOUND;
	snprintf(path, sizeof path, "%.2s%s", drive, rest);

	for (i = 0; Keys[i]; i++)
		;
	Keys[i] = strdup(path);
	*handle = i + 1;
	return 0;
}

int RegCloseKey(int handle)
{
	free(Keys[handle - 1]);
	Keys[handle - 1] = NULL;
	return 0;
}

/* Writes the hive without its free space, the run of zero bytes at its end. */
int RegSaveKey(int handle, const char *file, void *security)
{
	FILE *in, *out;
	char *data;
	long length;

	if (!(Enabled & (1u << SE_BACKUP)))
		return ERROR_PRIVILEGE_NOT_HELD;
	if (access(file, F_OK) == 0)
		return ERROR_ALREADY_EXISTS;
	in = fopen(Keys[handle - 1], "rb");
	if (!in)
		return ERROR_FILE_NOT_FOUND;
	fseek(in, 0, SEEK_END);
	length = ftell(in);
	data = malloc(length + 1);
	rewind(in);
	length = fread(data, 1, length, in);
	fclose(in);
	while (length > 0 && data[length - 1] == 0)
		length--;
	out = fopen(file, "wb");
	fwrite(data, 1, length, out);
	fclose(out);
	free(data);
	return 0;
}

/* Windows swaps the files at the next restart; the stand-in swaps them at once. */
int RegReplaceKey(int handle, const char *subKey, const char *newFile, const char *oldFile)
{
	if (!(Enabled & (1u << SE_RESTORE)))
		return ERROR_PRIVILEGE_NOT_HELD;
	if (access(newFile, F_OK) != 0)
		return ERROR_FILE_NOT_FOUND;
	if (access(oldFile, F_OK) == 0)
		return ERROR_ALREADY_EXISTS;
	rename(Keys[handle - 1], oldFile);
	rename(newFile, Keys[handle - 1]);
	return 0;
}

/* The SID in memory is its checked string form, which LookupAccountSid reads back. */
int ConvertStringSidToSid(const char *text, char **sid)
{
	const char *p = text;
	int numbers = 0;

	if (strncmp(text, "S-1", 3) == 0)
		for (p = text + 3; p[0] == '-' && p[1] >= '0' && p[1] <= '9'; numbers++)
			p += 1 + strspn(p + 1, "0123456789");
	if (numbers < 2 || *p)
	{
		errno = ERROR_INVALID_SID;
		return 0;
	}
	*sid = strdup(text);
	return 1;
}

int LookupAccountSid(const char *system, const char *sid, char *name, int *cchName, char *domain, int *cchDomain, int *use)
{
	char account[1024];
	int domainLength, nameLength;

	if (!FindLine("accounts", sid, account, sizeof account) || !strchr(account, '\\'))
	{
		errno = ERROR_NONE_MAPPED;
		return 0;
	}
	domainLength = strchr(account, '\\') - account;
	nameLength = strlen(account) - domainLength - 1;
	if (*cchName <= nameLength || *cchDomain <= domainLength)
	{
		*cchName = nameLength + 1;
		*cchDomain = domainLength + 1;
		errno = ERROR_INSUFFICIENT_BUFFER;
		return 0;
	}
	strcpy(name, account + domainLength + 1);
	snprintf(domain, domainLength + 1, "%s", account);
	*cchName = nameLength;
	*cchDomain = domainLength;
	*use = 1;
	return 1;
}

/* Stand-in for Windows' user32.dll, so that Win32.cs runs under Mono on Linux: the two entry
   points it imports, built as libuser32.so beside each project's output (Directory.Build.targets). */
#include <stdio.h>
#include <stdlib.h>
#include <stdint.h>
#include <xcb/xcb.h>

#define WM_COPYDATA 0x4A

typedef struct
{
	intptr_t dwData;
	int cbData;
	const char *lpData;
} COPYDATASTRUCT;

static xcb_connection_t *connection;

/* Mono's window handles are X window ids: the window exists while the X server can tell its geometry. */
int IsWindow(intptr_t hwnd)
{
	xcb_generic_error_t *error = NULL;
	xcb_get_geometry_reply_t *reply;
	int exists;
	if (connection == NULL)
		connection = xcb_connect(NULL, NULL);
	reply = xcb_get_geometry_reply(connection, xcb_get_geometry(connection, (xcb_window_t)hwnd), &error);
	exists = reply != NULL;
	free(error);
	free(reply);
	return exists;
}

/* The parent window receiving WM_COPYDATA: the text goes, one line, to the file that
   AIEHOST_PARENT_LOG names, or to standard output when that is unset. */
intptr_t SendMessage(intptr_t hwnd, int msg, intptr_t wparam, COPYDATASTRUCT *cds)
{
	const char *path = getenv("AIEHOST_PARENT_LOG");
	FILE *out;
	if (msg != WM_COPYDATA)
		return 0;
	out = path != NULL ? fopen(path, "a") : stdout;
	if (out == NULL)
		return 0;
	fprintf(out, "%s\n", cds->lpData);
	if (out == stdout)
		fflush(out);
	else
		fclose(out);
	return 1;
}

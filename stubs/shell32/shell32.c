/*
 * Stand-in for Windows' Shell32.dll SHGetFileInfo and User32.dll DestroyIcon, so the file
 * explorer's icon lists (FormClient_FileExplorer.CIconReader) work under Mono on Linux.
 * Every call gets a blank icon of the asked size: 16 px with SHGFI_SMALLICON, else 32 px.
 * Under Mono an HICON is a GDI+ bitmap, so the icon is made with libgdiplus and
 * DestroyIcon disposes it. Built as libShell32.so and libUser32.so beside GALMERIX.exe.
 */
#include <dlfcn.h>
#include <stddef.h>
#include <stdint.h>

#define SHGFI_ICON			0x100
#define SHGFI_SMALLICON		0x001
#define PIXEL_FORMAT_32BPP_ARGB	0x0026200A

typedef struct {
	uint32_t	GdiplusVersion;
	void		*DebugEventCallback;
	int		SuppressBackgroundThread;
	int		SuppressExternalCodecs;
} GdiplusStartupInput;

typedef struct {
	void		*hIcon;		/* only the icon is filled in */
} SHFILEINFO;

static void *gdiplus_symbol(const char *name)
{
	static void	*gdiplus = NULL;
	static int	started = 0;

	if (gdiplus == NULL)
		gdiplus = dlopen("libgdiplus.so.0", RTLD_LAZY | RTLD_GLOBAL);
	if (gdiplus == NULL)
		return NULL;
	/* GDI+ must be started before a bitmap is made; starting it again does no harm. */
	if (!started) {
		int (*startup)(uintptr_t *, const GdiplusStartupInput *, void *) = dlsym(gdiplus, "GdiplusStartup");
		GdiplusStartupInput	input = { 1, NULL, 0, 0 };
		uintptr_t		token;

		if (startup != NULL && startup(&token, &input, NULL) == 0)
			started = 1;
	}
	return dlsym(gdiplus, name);
}

void *SHGetFileInfo(const char *path, uint32_t attributes, SHFILEINFO *info, uint32_t info_size, uint32_t flags)
{
	int (*create)(int, int, int, int, void *, void **) = gdiplus_symbol("GdipCreateBitmapFromScan0");
	int	size = (flags & SHGFI_SMALLICON) ? 16 : 32;
	void	*bitmap = NULL;

	(void) path; (void) attributes; (void) info_size;
	if (info == NULL || !(flags & SHGFI_ICON) || create == NULL || create(size, size, 0, PIXEL_FORMAT_32BPP_ARGB, NULL, &bitmap) != 0)
		return NULL;
	info->hIcon = bitmap;
	return (void *) 1;
}

int DestroyIcon(void *icon)
{
	int (*dispose)(void *) = gdiplus_symbol("GdipDisposeImage");

	return dispose != NULL && icon != NULL && dispose(icon) == 0;
}

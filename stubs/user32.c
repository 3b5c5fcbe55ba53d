/*
 * Stand-in for user32.dll's DestroyIcon, which Mono does not have.
 * calrora's build compiles it into libuser32.so beside calrora.dll, where Mono finds it for
 * "user32.dll". Under Mono the handle that Bitmap.GetHicon gives is an image of libgdiplus, so
 * destroying the icon disposes that image. Nonzero means success.
 */
extern int GdipDisposeImage(void *image);

int DestroyIcon(void *hIcon)
{
	return GdipDisposeImage(hIcon) == 0;
}

/* Stand-in for the Windows user32.dll window-drag calls (ReleaseCapture, SendMessage): do nothing. */
int ReleaseCapture(void) { return 1; }
long SendMessage(void *hwnd, int msg, unsigned int wparam, unsigned int lparam) { return 0; }

/* Stand-in for the Windows desktop DLLs (user32, dwmapi, winmm, wtsapi32, advapi32) under Mono:
   every function the client imports does nothing and reports success, zero or no devices. */
int FlashWindow(void *h, int i) { return 1; }
int ReleaseCapture(void) { return 1; }
void *SendMessage(void *h, int m, void *w, void *l) { return 0; }
int GetSystemMetrics(int i) { return 0; }
int IsZoomed(void *h) { return 0; }
int DwmSetWindowAttribute(void *h, int a, void *w, int g) { return 0; }
int DwmExtendFrameIntoClientArea(void *h, void *r) { return 0; }
void mouse_event(int f, int x, int y, int d, void *e) {}
void keybd_event(unsigned char vk, unsigned char s, int f, void *e) {}
int waveInGetNumDevs(void) { return 0; }
int waveOutGetNumDevs(void) { return 0; }
int waveInGetDevCaps(void *i, void *c, int g) { return 0; }
int waveOutGetDevCaps(void *i, void *c, int g) { return 0; }
int WTSQueryUserToken(unsigned s, void **t) { *t = 0; return 0; }
int CreateProcessAsUser(void) { return 0; }

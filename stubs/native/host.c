/* Stand-in for AutoCAD's native entry points (accore.dll) and for the project's native ARX module
   (Dravidor.AutoCAD.Native.arx). Each export hands its call to the managed stand-in host, which
   registers itself through StandInAttach. */
typedef int (*host_fn)(int op, const void *arg);

static host_fn s_host;

void StandInAttach(host_fn fn) { s_host = fn; }

int acedCmdS(const void *resbuf) { return s_host(0, resbuf); }
int ads_queueexpr(const void *expr) { return s_host(1, expr); }
int acedPostCommandPrompt(void) { return s_host(2, 0); }
void UpdateLayoutTabs(void) { s_host(3, 0); }
void SetDocTitle(const void *title) { s_host(4, title); }

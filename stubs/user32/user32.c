/* TEMPORARY skeleton */
int RegisterHotKey(void *hwnd, int id, unsigned mods, unsigned vk) { return 0; }
int UnregisterHotKey(void *hwnd, int id) { return 0; }

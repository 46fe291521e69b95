/*
 * Stand-in for macOS's libpam.dylib, built under that name beside the terminal host on Linux
 * only. It holds no code of its own: it is linked against Linux-PAM (libpam.so.0), so every pam_*
 * call that the host makes to "libpam.dylib" reaches Linux-PAM, whose conversation structures and
 * the constants that the host uses have the same layout and values as macOS's.
 */

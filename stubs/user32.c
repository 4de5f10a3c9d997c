/* Stand-in for Windows' user32.dll, for running the tests off Windows. It holds the one call on
 * the routing path, GetAsyncKeyState, and answers that no key is held. */

short GetAsyncKeyState(int vKey)
{
    (void)vKey;
    return 0;
}

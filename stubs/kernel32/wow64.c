/*
 * STAND-IN for kernel32's WOW64 file-system redirection calls, which
 * CredentialProviderInstaller.CopyFiles and DeleteFiles make. Under Mono a
 * DllImport of kernel32.dll goes to the runtime itself ("__Internal"), so this
 * library is loaded with LD_PRELOAD:
 *   gcc -shared -fPIC -o bin/libwow64.so wow64.c
 * There is no redirection here: both calls succeed (a Win32 BOOL, TRUE) and
 * change nothing.
 */
int Wow64DisableWow64FsRedirection(void **oldValue)
{
    *oldValue = 0;
    return 1;
}

int Wow64RevertWow64FsRedirection(void *oldValue)
{
    (void)oldValue;
    return 1;
}

/* Stand-in for Windows' mpr.dll, built as libmpr.so for Mono's DllImport("mpr.dll").
   There is no Windows file sharing here: every logon to a share is accepted. */

typedef struct
{
    unsigned int dwScope;
    unsigned int dwType;
    unsigned int dwDisplayType;
    unsigned int dwUsage;
    char *lpLocalName;
    char *lpRemoteName;
    char *lpComment;
    char *lpProvider;
} NETRESOURCE;

unsigned int WNetAddConnection2(NETRESOURCE *lpNetResource, const char *lpPassword, const char *lpUserName, unsigned int dwFlags)
{
    return 0;
}

unsigned int WNetCancelConnection2(const char *lpName, unsigned int dwFlags, int fForce)
{
    return 0;
}

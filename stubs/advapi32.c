/* Stand-in for the Windows service control API of advapi32.dll, which Linux lacks.
   Built by gcc as libadvapi32.so beside each executable, where Mono finds it. */
typedef struct
{
    int dwServiceType;
    int dwCurrentState;
    int dwControlsAccepted;
    int dwWin32ExitCode;
    int dwServiceSpecificExitCode;
    int dwCheckPoint;
    int dwWaitHint;
} SERVICE_STATUS;

/* There is no service control manager to tell: the status is taken as set. */
int SetServiceStatus(void *handle, SERVICE_STATUS *status)
{
    (void)handle;
    (void)status;
    return 1;
}

/*
 * Stand-in for LsfSdk.dll, the sign-in library that comes with the product's installation and
 * cannot be had. Its sign-in window is not rebuilt: LoginByGroup signs in the current OS user
 * at once. Only the functions that EvritraIDManager calls are exported, with the signatures of
 * its DllImports (ANSI strings, an int for each BOOL).
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#ifdef _WIN32
#define LSF_API __declspec(dllexport)
#define LSF_CALL __stdcall
#else
#define LSF_API
#define LSF_CALL
#endif

typedef void (LSF_CALL *LOGIN_CALLBACK)(const char *st, int errorCode);
typedef void (LSF_CALL *LOGOUT_CALLBACK)(int errorCode);

static LOGIN_CALLBACK login_listener;
static LOGOUT_CALLBACK logout_listener;
static int signed_in;
static char user_name[128];
static char user_id[140];
static char service_ticket[64];

LSF_API int LSF_CALL Init(const char *realm, LOGIN_CALLBACK login, LOGOUT_CALLBACK logout)
{
    (void)realm;
    login_listener = login;
    logout_listener = logout;
    return 0;
}

LSF_API const char *LSF_CALL GetLsfLastError(void)
{
    return "LsfSdk stand-in: no error";
}

LSF_API int LSF_CALL GetLoginStatusByGroup(const char *realm)
{
    (void)realm;
    return signed_in;
}

LSF_API int LSF_CALL LoginByGroup(const char *realm, void *parentWindow, LOGIN_CALLBACK listener, const void *loginOptions)
{
    const char *name = getenv("USERNAME");

    (void)realm;
    (void)parentWindow;
    (void)loginOptions;
    if (name == NULL)
    {
        name = getenv("USER");
    }
    snprintf(user_name, sizeof(user_name), "%s", name != NULL ? name : "user");
    snprintf(user_id, sizeof(user_id), "local-%s", user_name);
    snprintf(service_ticket, sizeof(service_ticket), "ST-%lld", (long long)time(NULL));
    signed_in = 1;
    if (listener == NULL)
    {
        listener = login_listener;
    }
    if (listener != NULL)
    {
        listener(service_ticket, 1);
    }
    return 0;
}

LSF_API int LSF_CALL LogoutByGroup(const char *realm, LOGOUT_CALLBACK listener)
{
    (void)realm;
    signed_in = 0;
    user_name[0] = '\0';
    user_id[0] = '\0';
    service_ticket[0] = '\0';
    if (listener == NULL)
    {
        listener = logout_listener;
    }
    if (listener != NULL)
    {
        listener(0);
    }
    return 0;
}

LSF_API const char *LSF_CALL GetSTByGroup(const char *realm, int flag, const char *groupName)
{
    (void)realm;
    (void)flag;
    (void)groupName;
    return service_ticket;
}

LSF_API const char *LSF_CALL GetLsfUserNameByGroup(const char *realm)
{
    (void)realm;
    return user_name;
}

LSF_API const char *LSF_CALL GetLsfUserIdByGroup(const char *realm)
{
    (void)realm;
    return user_id;
}

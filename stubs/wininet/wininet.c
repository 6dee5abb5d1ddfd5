/* Stand-in for WinInet's InternetQueryOption(INTERNET_OPTION_PROXY), written for the plug-in's
 * ProxyConfig: Mono loads libwininet.so from the plug-in's folder for "wininet.dll". It answers
 * from this machine's proxy environment (http_proxy / HTTP_PROXY, no_proxy / NO_PROXY): a proxy
 * when one is set, else a direct connection. Strings are UTF-8, as Mono marshals them here. */
#include <stdlib.h>
#include <string.h>

#define INTERNET_OPTION_PROXY 38
#define INTERNET_OPEN_TYPE_DIRECT 1
#define INTERNET_OPEN_TYPE_PROXY 3

typedef struct {
    unsigned int dwAccessType;
    const char *lpszProxy;
    const char *lpszProxyBypass;
} INTERNET_PROXY_INFO;

static const char *env(const char *lower, const char *upper)
{
    const char *value = getenv(lower);
    if (value == NULL || *value == '\0')
        value = getenv(upper);
    return (value != NULL && *value != '\0') ? value : NULL;
}

int InternetQueryOption(void *hInternet, unsigned int dwOption, void *lpBuffer, int *lpdwBufferLength)
{
    const char *proxy = env("http_proxy", "HTTP_PROXY");
    const char *bypass = env("no_proxy", "NO_PROXY");
    size_t proxyLength = proxy ? strlen(proxy) + 1 : 0;
    size_t bypassLength = bypass ? strlen(bypass) + 1 : 0;
    int needed = (int)(sizeof(INTERNET_PROXY_INFO) + proxyLength + bypassLength);
    (void)hInternet;

    if (dwOption != INTERNET_OPTION_PROXY || lpdwBufferLength == NULL)
        return 0;
    if (lpBuffer == NULL || *lpdwBufferLength < needed) {
        *lpdwBufferLength = needed;
        return 0;
    }

    INTERNET_PROXY_INFO *info = (INTERNET_PROXY_INFO *)lpBuffer;
    char *strings = (char *)lpBuffer + sizeof(INTERNET_PROXY_INFO);
    info->dwAccessType = proxy ? INTERNET_OPEN_TYPE_PROXY : INTERNET_OPEN_TYPE_DIRECT;
    info->lpszProxy = NULL;
    info->lpszProxyBypass = NULL;
    if (proxy) {
        memcpy(strings, proxy, proxyLength);
        info->lpszProxy = strings;
        strings += proxyLength;
    }
    if (bypass) {
        memcpy(strings, bypass, bypassLength);
        info->lpszProxyBypass = strings;
    }
    *lpdwBufferLength = needed;
    return 1;
}

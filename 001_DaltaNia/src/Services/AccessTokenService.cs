/*
 * Gets and sets ApplicationManager2's AccessToken, whose Token MTransport sends as a Bearer
 * header.
 */
using DaltaNia.Models;

namespace DaltaNia.Services
{
    static class AccessTokenService
    {
        public static AccessToken AccessToken
        {
            get => ApplicationManager2.AccessToken;
            set => ApplicationManager2.AccessToken = value;
        }
    }
}

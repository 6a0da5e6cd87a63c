// Stand-in for the licence server, which cannot be had here. It takes the place of
// RegistrationManager.AuthApiInstance and refuses every product key with HTTP 401, as the server
// does for a key that is not registered. No key passes it.
using System.Net;
using SetupInstallCommon;

namespace LicenseServerStandIn;

public class RefusingLicenseServer : RegistrationManager.IAuthApi
{
    public Task<HttpResponseMessage> Auth(StringContent context, CancellationToken cancellationToken)
    {
        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Unauthorized) { Content = new StringContent("") });
    }
}

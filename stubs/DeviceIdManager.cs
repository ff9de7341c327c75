// Stand-in, not the real helper: the CRM SDK's DeviceIdManager registers this device with the
// online sign-in service, which is not rebuilt here. This one registers nothing and only hands
// back device credentials made up on the spot, so that CRMServer can build its proxies.
using System;
using System.ServiceModel.Description;

namespace Microsoft.Crm.Services.Utility
{
    public static class DeviceIdManager
    {
        public static ClientCredentials LoadOrRegisterDevice()
        {
            ClientCredentials credentials = new ClientCredentials();
            credentials.UserName.UserName = "device" + Guid.NewGuid().ToString("N");
            credentials.UserName.Password = Guid.NewGuid().ToString("N");
            return credentials;
        }
    }
}

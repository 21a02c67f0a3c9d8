using System.Net;

namespace EnableTLS12
{
    public class TLSHelper
    {
        // Force the class to intercept assembly resolution BEFORE we call into any 3rd-party assemblies
        static TLSHelper() 
        {
            // Touching DependencyLoader runs its static constructor, registering the resolver once
            // per application domain.
            DependencyLoader.Init();
        }

        public void EnableTLS12()
        {

            ServicePointManager.Expect100Continue = true;
            // This assignment replaces the process-wide protocol set, so TLS 1.0 and SSL 3 are no
            // longer offered.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;

        }
        
        
    }
}

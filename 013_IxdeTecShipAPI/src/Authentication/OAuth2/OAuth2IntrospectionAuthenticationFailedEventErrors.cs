/*
 * Exposes fixed message text reporting that a connection to the introspection endpoint was
 * refused.
 */
namespace IxdeTec.Ship.API.Authentication.OAuth2
{
    public static class OAuth2IntrospectionAuthenticationFailedEventErrors
    {
        public static string NoConnectionEstablishedToIntrospectionEndpoint => "Error returned from introspection endpoint: No connection could be made because the target machine actively refused it.";
    }
}

namespace ZalmeDor.Connect;

/// How a provider proves the app is really its own, and how the person proves
/// they're who they say.
public enum ConnectFlow
{
    /// The device-code grant.
    DeviceCode,
    /// Authorisation code with PKCE.
    Pkce,
    /// A sign-in relay.
    Relay,
    /// IndieAuth: the person types their own site's address.
    IndieAuth,
}

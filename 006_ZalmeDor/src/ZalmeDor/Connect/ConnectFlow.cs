namespace ZalmeDor.Connect;

/// <summary>How an account signs in.</summary>
public enum ConnectFlow
{
    /// <summary>OAuth device-code flow (RFC 8628): one code to type, then poll.</summary>
    DeviceCode,
    /// <summary>Authorization Code + PKCE (RFC 7636): a browser round-trip back to the hub.</summary>
    Pkce,
    /// <summary>Sign in through a relay page that hands the tokens to SolvaRo.</summary>
    Relay,
    /// <summary>IndieAuth: the provider is discovered from the user's own URL.</summary>
    IndieAuth,
}

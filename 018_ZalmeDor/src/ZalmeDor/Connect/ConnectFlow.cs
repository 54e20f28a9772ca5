/*
 * Names the sign-in methods a connection can use, each with a fixed number.
 */
namespace ZalmeDor.Connect;

public enum ConnectFlow
{
    DeviceCode = 0,
    Pkce = 1,
    Relay = 2,
    IndieAuth = 3,
}

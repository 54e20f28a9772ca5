namespace ZalmeDor.Connect;

/// <summary>How an account is connected: the device-code flow, PKCE, a relay, or IndieAuth.</summary>
public enum ConnectFlow { DeviceCode, Pkce, Relay, IndieAuth }

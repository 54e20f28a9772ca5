/*
 * Declares four named choices of connection flow for callers to select.
 */
namespace ZalmeDor.Connect
{
    /// <summary>
    /// Underlying values follow declaration order, so DeviceCode is zero.
    /// </summary>
    public enum ConnectFlow { DeviceCode, Pkce, Relay, IndieAuth }
}

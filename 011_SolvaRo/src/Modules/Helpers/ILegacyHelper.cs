namespace SolvaRo.Modules.Helpers;

/// <summary>
/// The part of a helper that is not about how it is shown: something to install a module's binary
/// itself when its folder has no payload, and to remove it with the module.
/// </summary>
public interface ILegacyHelper
{
    HelperSpec Spec { get; }
    bool PayloadAvailable { get; }
}

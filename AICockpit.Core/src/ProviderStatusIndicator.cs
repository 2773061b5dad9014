using System.Text.Json.Serialization;

namespace AICockpit.Core;

/// <summary>
/// Ampelstufen des Dienststatus.
/// </summary>
public enum ProviderStatusIndicator
{
    /// <summary>
    /// None has value zero, the default of an unset indicator; levels rise in severity order.
    /// </summary>
    None,
    Minor,
    Major,
    Critical,
}

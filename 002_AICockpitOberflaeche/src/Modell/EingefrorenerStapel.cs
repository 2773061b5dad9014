using System.Collections.ObjectModel;

namespace AICockpit.Oberflaeche.Modell;

/// <summary>Eine Liste, die nach dem Bau nur noch gelesen wird.</summary>
internal sealed class EingefrorenerStapel<T>(List<T> liste) : ReadOnlyCollection<T>(liste);

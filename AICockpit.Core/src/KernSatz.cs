/*
 * A format template with its values kept as invariant strings, formatted with the current culture
 * whenever Text is read.
 */
using System.Globalization;
using System.Linq;

namespace AICockpit.Core;

public sealed record KernSatz(string Vorlage, IReadOnlyList<string> Werte)
{
    public string Text => string.Format(CultureInfo.CurrentCulture, Vorlage, Werte.ToArray());

    internal static KernSatz Aus(string vorlage, params object[] werte)
        => new(vorlage, werte.Select(w => Convert.ToString(w, CultureInfo.InvariantCulture) ?? string.Empty).ToArray());

    public override string ToString() => Text;
}

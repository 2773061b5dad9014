using System;
using System.Collections.Generic;
using System.Linq;

namespace AICockpit.Core.Verbrauch;

/// <summary>
/// Ein deduplizierter Verbrauchs-Datensatz eines <c>type=assistant</c>-Eintrags,
/// mit Modell und Reasoning-Stufe.
/// </summary>
/// <param name="Zeit">Zeitstempel des <c>type=assistant</c>-Eintrags.</param>
/// <param name="Projekt">Kodierter Projektordner.</param>
/// <param name="SitzungId">Sitzungs-Kennung (Periode der Intervall-Gruppierung).</param>
/// <param name="Modell">Modell-Kennung aus <c>message.model</c> (z. B. <c>claude-opus-4-7</c>).</param>
/// <param name="Effort">Reasoning-Stufe laut <c>&lt;effort-level&gt;</c>-Tag im Kontext, sonst <c>(unknown)</c>.</param>
/// <param name="Input"><c>usage.input_tokens</c>.</param>
/// <param name="Output"><c>usage.output_tokens</c>.</param>
/// <param name="CacheRead"><c>usage.cache_read_input_tokens</c>.</param>
/// <param name="CacheWrite5m"><c>usage.cache_creation.ephemeral_5m_input_tokens</c>.</param>
/// <param name="CacheWrite1h"><c>usage.cache_creation.ephemeral_1h_input_tokens</c>.</param>
/// <param name="MsgId"><c>message.id</c> — Schlüssel der Deduplizierung.</param>
public sealed record VerbrauchsDatensatz(
	DateTimeOffset Zeit,
	string Projekt,
	string SitzungId,
	string Modell,
	string Effort,
	long Input,
	long Output,
	long CacheRead,
	long CacheWrite5m,
	long CacheWrite1h,
	string MsgId)
{
	/// <summary>Die fünf Token-Werte des Datensatzes.</summary>
	public VerbrauchsTokens Tokens => new(Input, Output, CacheWrite5m, CacheWrite1h, CacheRead);
}

/// <summary>Aufsammlung deduplizierter Datensätze (Schlüssel: <c>message.id</c>).</summary>
public sealed class DatensatzSammlung
{
	/// <summary>
	/// Art der Aufnahme eines Datensatzes.
	/// </summary>
	public enum Art
	{
		/// <summary><c>key</c> noch nicht vorhanden → Datensatz wird hinzugefügt.</summary>
		Neu,

		/// <summary>vorhanden & neuer <c>output_tokens</c> ≥ alter → Datensatz wird ersetzt.</summary>
		Ersetzt,

		/// <summary>vorhanden & neuer <c>output_tokens</c> &lt; alter → alter Datensatz bleibt; der neue wird verworfen.</summary>
		Unveraendert,
	}

	/// <summary>Ergebnis von <see cref="Aufnehmen(VerbrauchsDatensatz)"/>.</summary>
	/// <param name="Art">Welcher der drei Fälle eintrat.</param>
	/// <param name="Alt">
	/// Der im Fall <see cref="Art.Ersetzt"/> verdrängte Datensatz, sonst <see langword="null"/>.
	/// </param>
	public readonly record struct Aufnahme(Art Art, VerbrauchsDatensatz? Alt = null);

	/// <summary>
	/// Ordinal comparison makes message ids match byte for byte, with no case or culture folding,
	/// so ids that differ only in case stay separate records.
	/// </summary>
	private readonly Dictionary<string, VerbrauchsDatensatz> _nachSchluessel = new(StringComparer.Ordinal);

	/// <summary>Alle deduplizierten Datensätze, indiziert über <c>message.id</c>.</summary>
	public IReadOnlyDictionary<string, VerbrauchsDatensatz> NachSchluessel => _nachSchluessel;

	/// <summary>
	/// Nimmt einen Datensatz auf.
	/// </summary>
	/// <remarks>
	/// Als Schlüssel dient <b>ausschließlich</b> <c>message.id</c>.
	/// </remarks>
	/// <param name="d">Aufzunehmender Datensatz.</param>
	public Aufnahme Aufnehmen(VerbrauchsDatensatz d)
	{
		ArgumentNullException.ThrowIfNull(d);

		// Only the message id is compared; two records with the same id but different time, model
		// or project still count as one message.
		if (!_nachSchluessel.TryGetValue(d.MsgId, out var alt))
		{
			_nachSchluessel[d.MsgId] = d;
			return new Aufnahme(Art.Neu);
		}

		// Ties go to the newcomer: equal output counts replace the stored record, so the most
		// recently added copy of a message wins. Only a strictly smaller output keeps the old one.
		if (d.Output < alt.Output)
		{
			return new Aufnahme(Art.Unveraendert);
		}

		// The whole record is swapped, not just the output count, so time, model, effort and the
		// other token counts also come from the newer record.
		_nachSchluessel[d.MsgId] = d;
		return new Aufnahme(Art.Ersetzt, alt);
	}

	/// <summary>Nimmt mehrere Datensätze auf.</summary>
	/// <param name="liste">Aufzunehmende Datensätze.</param>
	public void Aufnehmen(IEnumerable<VerbrauchsDatensatz> liste)
	{
		ArgumentNullException.ThrowIfNull(liste);
		// Records are taken in the order given, so with equal output counts the last one in the
		// list is the one kept.
		foreach (var d in liste)
		{
			Aufnehmen(d);
		}
	}

	/// <summary>Anzahl deduplizierter Datensätze.</summary>
	public int Anzahl => _nachSchluessel.Count;

	/// <summary>Alle Datensätze, chronologisch sortiert.</summary>
	public IReadOnlyList<VerbrauchsDatensatz> Datensaetze =>
		_nachSchluessel.Values
			.OrderBy(d => d.Zeit)
			.ThenBy(d => d.MsgId, StringComparer.Ordinal)
			.ToList();

	/// <summary>
	/// Summe der fünf Token-Zähler.
	/// </summary>
	public VerbrauchsTokens Summe
	{
		// Summing in long keeps large totals from wrapping, as they would in int; each record
		// counts once after deduplication.
		get
		{
			long input = 0, output = 0, cw5m = 0, cw1h = 0, cr = 0;
			foreach (var d in _nachSchluessel.Values)
			{
				input += d.Input;
				output += d.Output;
				cw5m += d.CacheWrite5m;
				cw1h += d.CacheWrite1h;
				cr += d.CacheRead;
			}
			return new VerbrauchsTokens(input, output, cw5m, cw1h, cr);
		}
	}

	/// <summary>
	/// API-Gegenwert der Sammlung in USD, Listenpreis, mit
	/// <see cref="ListenPreise.Gegenwert"/>.
	/// </summary>
	/// <param name="preise">Preisqualifikation; <see langword="null"/> → <see cref="ListenPreise.Standard"/>.</param>
	public double Gegenwert(ListenPreise? preise = null)
	{
		// With no prices given, the standard list prices are used; an empty collection yields
		// zero.
		var p = preise ?? ListenPreise.Standard;
		return _nachSchluessel.Values.Sum(p.Gegenwert);
	}
}

/*
 * Turns one scale's record from the service into the display strings the Scales table binds to:
 * where it connects, a one-line summary, a tone name, who is in charge, recent activity, item and
 * key progress, record counts and problems. Every property is computed from the Dto given at
 * construction, so a row only shows that snapshot, and new figures need a new row. Every time
 * passes through When, which shows local time or "never".
 */
using System.Globalization;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>One scale in the Scales list, as the table reads it.</summary>
public sealed class BillingScaleRow(BillingScaleDto dto)
{
	public BillingScaleDto Dto { get; } = dto;

	public string Title => $"{Dto.ScaleNo}. {Dto.Name}";

	/// <summary>
	/// Any connection other than "tcp" or "serial", including an unknown value, is worded as the
	/// simulator.
	/// </summary>
	public string Where => Dto.Connection switch
	{
		"tcp" => $"Ethernet {Dto.Host}:{Dto.Port}",
		"serial" => $"{Dto.ComPort} {Dto.BaudRate},n,8,1",
		_ => "SIMULATOR — not a real scale",
	};

	public string Summary => $"{Dto.ModelName} · {Where} · bills on {Dto.CounterName}"
		+ (Dto.RecordsMode == "keep" ? " · records kept only (labels paid at a till)" : "");

	/// <summary>
	/// A state outside the four named ones shows as "warning", so a new or unexpected state still
	/// gets a visible tone.
	/// </summary>
	public string Tone => Dto.Status.State switch
	{
		"ok" => "success",
		"error" => "danger",
		"simulator" => "accent",
		"off" => "muted",
		_ => "warning",
	};

	public bool IsSimulator => Dto.Connection == "simulator";

	public bool IsOff => !Dto.Active;

	/// <summary>The takeover, in the shop's own words.</summary>
	public string ChargeNote => Dto.Active
		? Dto.TakenOverAtUtc is { } at
			? "PriveLio in charge since " + When(at) + (Dto.TakenOverBy is { } by ? $" ({by})" : "") + ": sales made on the scale before then are set aside, never posted."
			: "PriveLio is in charge of this scale."
		: "Switched off — the scale works as before; PriveLio changes nothing on its own (no items, keys, clock or collecting)."
			+ " Its buttons still work by hand, so the shop can keep selling under its other software while the items get their PLUs and the first check is done. Then put PriveLio in charge.";

	/// <summary>Last conversation, last collection (how many were new), the clock.</summary>
	public string Activity
	{
		get
		{
			var status = Dto.Status;
			return $"Last contact {When(status.LastContactAtUtc)} · last collection {When(status.LastCollectAtUtc)}"
				+ $"{(status.LastCollectRecords is { } records ? $" ({records} new)" : "")}"
				+ $" · clock set {When(status.LastClockAtUtc)}";
		}
	}

	/// <summary>Item programming and keys.</summary>
	public string Items
	{
		get
		{
			var status = Dto.Status;
			// Until KeysConfirmedAtUtc is set the keys are reported as the scale's own, and
			// KeysWaiting is not consulted; once confirmed, it picks between waiting and the last
			// send time.
			var keys = Dto.KeysConfirmedAtUtc is null
				? "keys: the scale's own (not set in PriveLio yet)"
				: status.KeysWaiting ? "keys waiting to be sent" : "keys sent " + When(status.LastKeysAtUtc);
			// The flagged count is added only when it is above zero and keys are confirmed, e.g. 3
			// flagged with confirmed keys adds " (3 flagged)"; without confirmation it is left
			// out.
			return $"Items on the scale {status.ItemsOnScale}, waiting {status.ItemsWaiting}, failed {status.ItemsFailed} · {keys}"
				+ (status.FlaggedKeys > 0 && Dto.KeysConfirmedAtUtc is not null ? $" ({status.FlaggedKeys} flagged)" : "");
		}
	}

	/// <summary>What reading has done for the shop.</summary>
	public string Records
	{
		get
		{
			var status = Dto.Status;
			return $"Records to review {status.RecordsToReview} · waiting to post {status.RecordsWaiting} · price differences {status.PriceDifferences}";
		}
	}

	public IReadOnlyList<string> Problems => Dto.Status.Problems;

	public bool HasProblems => Dto.Status.Problems.Count > 0;

	/// <summary>
	/// Converts the UTC time to the machine's local zone and formats it with the invariant culture,
	/// so the pattern does not follow regional settings; a null time reads "never".
	/// </summary>
	public static string When(DateTime? utc) =>
		utc is { } at ? at.ToLocalTime().ToString("dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture) : "never";
}

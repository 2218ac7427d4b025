namespace PriveLio.Hardware.Scales.Dahua;

/// <summary>
/// A Dahua TM scale in memory: it holds the items, hotkeys, clock and sales records the protocol writes
/// and reads, and answers each command from them the way the scale does. Sales are made with
/// <see cref="Sell"/> and <see cref="Refund"/>, as on the scale's own keys.
/// </summary>
public sealed class DahuaTmSimulator
{
    private readonly Lock _gate = new();
    private readonly Dictionary<int, DahuaTmItem> _items = [];
    private readonly List<DahuaTmRecord> _records = [];
    private readonly int[] _keys = new int[DahuaTm.MaxKeys];

    public IReadOnlyDictionary<int, DahuaTmItem> Items { get { lock (_gate) return new Dictionary<int, DahuaTmItem>(_items); } }

    public IReadOnlyList<int> Hotkeys { get { lock (_gate) return _keys.ToArray(); } }

    /// <summary>The time the scale's clock was last set to.</summary>
    public DateTime? Clock { get; private set; }

    /// <summary>The scale's reply to one command, or null where the scale gives none.</summary>
    public string? Answer(string command)
    {
        lock (_gate)
        {
            if (command.StartsWith("!0V", StringComparison.Ordinal))
            {
                try
                {
                    var item = DahuaTm.ParseItem(command);
                    _items[item.Plu] = item;
                    return "0u" + DahuaTm.D(item.Plu, 4) + "aaaa";
                }
                catch (FormatException)
                {
                    return "0u" + (command.Length >= 7 ? command[3..7] : "") + "ffff";  // refused
                }
            }
            if (command.StartsWith("!0L", StringComparison.Ordinal) && command.Length == 3 + 2 + 1 + DahuaTm.KeysPerRow * 4 + 1
                && int.TryParse(command.AsSpan(3, 2), out var row) && row < DahuaTm.KeyRows)
            {
                for (var key = 0; key < DahuaTm.KeysPerRow; key++)
                    _keys[row * DahuaTm.KeysPerRow + key] = int.Parse(command.AsSpan(6 + key * 4, 4));
                return "0k" + DahuaTm.D(row, 2);
            }
            if (command.StartsWith("!0J", StringComparison.Ordinal) && command.Length == 8
                && int.TryParse(command.AsSpan(3, 4), out var number))
                return number >= 1 && number <= _records.Count ? _records[number - 1].ToReply(number) : DahuaTmRecord.EndReply(number);
            if (command.StartsWith("!0P", StringComparison.Ordinal) && command.Length == 13
                && DateTime.TryParseExact(command[3..], "yyMMddHHmm", null, System.Globalization.DateTimeStyles.None, out var time))
            {
                Clock = time;
                return null;    // the scale sets its clock without a word
            }
            switch (command)
            {
                case DahuaTm.ClearRecords: _records.Clear(); return "0h";
                case DahuaTm.ClearItems: _items.Clear(); return "0i";
                default: return null;
            }
        }
    }

    /// <summary>A sale on the scale's keys: a weight (in the scale's weight unit) or a count of the item.</summary>
    public DahuaTmRecord Sell(int plu, long weightOrCount, DateTime now, long discount, int department, int shop) =>
        Record(plu, weightOrCount, now, discount, department, shop, false);

    /// <summary>A refund on the scale's keys: a negative record.</summary>
    public DahuaTmRecord Refund(int plu, long weightOrCount, DateTime now) =>
        Record(plu, weightOrCount, now, 0, 0, 0, true);

    private DahuaTmRecord Record(int plu, long quantity, DateTime now, long discount, int department, int shop, bool negative)
    {
        lock (_gate)
        {
            if (!_items.TryGetValue(plu, out var item))
                throw new InvalidOperationException($"PLU {plu} is not on the scale.");
            if (_records.Count == DahuaTm.MaxRecordNumber)
                throw new InvalidOperationException("The scale's record memory is full: collect and clear it.");
            var before = item.WeighMode == DahuaTmItem.ByWeight
                ? (long)Math.Round(item.Price * quantity / 1000m, MidpointRounding.AwayFromZero)
                : item.Price * quantity;
            discount = Math.Min(discount, before);
            var sign = negative ? -1 : 1;
            var record = new DahuaTmRecord(now.Year, now.Month, item.WeighMode, now.Day, now.Hour, now.Minute, department, shop, plu,
                quantity * sign, item.Price, before * sign, (before - discount) * sign,
                DahuaTmRecord.PackDiscount(discount, 0, discount > 0), negative, string.Empty);
            record = record with { Body = record.ToBody() };
            _records.Add(record);
            return record;
        }
    }
}

/// <summary>A link to a <see cref="DahuaTmSimulator"/> in this process.</summary>
public sealed class DahuaTmSimulatorLink(DahuaTmSimulator scale) : IDahuaTmLink
{
    public Task<string> SendAsync(string command, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        DahuaTm.Frame(command);    // what a real link would refuse to send, this one refuses too
        return scale.Answer(command) is { } reply
            ? Task.FromResult(reply)
            : Task.FromException<string>(new DahuaTmLinkException(DahuaTmLinkFailure.NoAnswer,
                $"The simulated scale gave no answer to {command}."));
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

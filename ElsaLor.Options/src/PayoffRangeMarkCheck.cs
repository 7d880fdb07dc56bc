using ElsaLor.Core.Portfolios;

namespace ElsaLor.Options;

// Every book-value mark an option mark source produces sits inside that contract's OWN payoff range, priced as that contract's payoff with every other contract held at zero. A term structure never gets near that range. Everything below this sentence is in service of asking one question.
public sealed class PayoffRangeMarkCheck : IBookMarkCheck
{
    /// <summary>
    /// Tolerance scales with the larger absolute extreme. For a range of -500 to 2000 the width is
    /// 200, so marks from -700 to 2200 pass.
    /// </summary>
    public const decimal Slack = 0.10m;

    /// <summary>
    /// Both buffers are reused across calls, so one instance must not be used concurrently.
    /// PayoffRange reads the _points that MarkGroup just filled.
    /// </summary>
    readonly List<(Root Root, DateOnly Expiry)> _groups = [];
    readonly List<decimal> _points = [];

    public PayoffRangeMarkCheck() { }

    public int ImpossibleMarks(IReadOnlyList<Position> open, ReadOnlySpan<decimal> marks)
    {
        ArgumentNullException.ThrowIfNull(open);
        if (marks.Length != open.Count)
            throw new ArgumentException($"Got {marks.Length} marks for {open.Count} positions.", nameof(marks));

        CollectGroups(open);
        int impossible = 0;
        foreach ((Root Root, DateOnly Expiry) group in _groups)
        {
            (decimal groupValue, int held, decimal callUnits) = MarkGroup(open, marks, group);
            // With nonzero net call units the payoff keeps sloping above the highest strike and
            // has no upper or lower bound, so no finite range exists. At zero it is flat there.
            if (callUnits != 0m)
                continue;

            (decimal floor, decimal ceiling) = PayoffRange(open, group);
            decimal width = Slack * Math.Max(Math.Abs(floor), Math.Abs(ceiling));
            if (groupValue < floor - width || groupValue > ceiling + width)
                impossible += held;
        }

        return (impossible);
    }

    // Every expiry traded under every root. Nothing else can be an impossible mark, because none of the rest is an option.
    void CollectGroups(IReadOnlyList<Position> open)
    {
        _groups.Clear();
        for (int i = 0; i < open.Count; i++)
            if (open[i].Instrument is OptionContract contract)
            {
                (Root Root, DateOnly Expiry) group = (contract.Root, contract.Expiry);
                if (!_groups.Contains(group))
                    _groups.Add(group);
            }
    }

    // The one book value this mark source would have reported for this expiry, the number of positions it would have reported it for, and the book's net call quantity.
    (decimal, int, decimal) MarkGroup(
        IReadOnlyList<Position> open,
        ReadOnlySpan<decimal> marks,
        (Root Root, DateOnly Expiry) group)
    {
        int held = 0;
        decimal value = 0m;
        decimal callUnits = 0m;

        _points.Clear();
        // Zero is the lowest possible settle, where puts pay most. The payoff is piecewise linear
        // with kinks only at strikes, so its extremes lie among these points.
        _points.Add(0m);
        for (int i = 0; i < open.Count; i++)
            if (InGroup(open[i], group, out OptionContract? contract))
            {
                held++;
                // Scaled by quantity and multiplier, like the intrinsic values in PayoffRange, so
                // the two are comparable.
                value += open[i].Quantity * marks[i] * contract!.Multiplier;
                if (contract.Right == Right.Call)
                    callUnits += open[i].Quantity * contract.Multiplier;

                if (!_points.Contains(contract.Strike))
                    _points.Add(contract.Strike);
            }

        return ((value, held, callUnits));
    }

    (decimal Floor, decimal Ceiling) PayoffRange(IReadOnlyList<Position> open, (Root Root, DateOnly Expiry) group)
    {
        // _points always holds at least zero, so both bounds are set before returning.
        decimal floor = decimal.MaxValue, ceiling = decimal.MinValue;
        foreach (decimal settle in _points)
        {
            decimal value = 0m;
            for (int i = 0; i < open.Count; i++)
                if (InGroup(open[i], group, out OptionContract? contract))
                {
                    decimal intrinsic = contract!.Right == Right.Call
                        ? Math.Max(settle - contract.Strike, 0m)
                        : Math.Max(contract.Strike - settle, 0m);

                    value += open[i].Quantity * intrinsic * contract.Multiplier;
                }

            floor = Math.Min(floor, value);
            ceiling = Math.Max(ceiling, value);
        }

        return ((floor, ceiling));
    }

    static bool InGroup(Position position, (Root Root, DateOnly Expiry) group, out OptionContract? contract)
    {
        if (position.Instrument is OptionContract c && c.Root == group.Root && c.Expiry == group.Expiry)
        {
            contract = c;
            return (true);
        }

        contract = null;
        return (false);
    }
}

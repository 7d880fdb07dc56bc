// Stand-in for the QuanTAlib technical-indicator library, which NuGet does not serve here: only the
// members ElsaLor calls (TValue, AbstractBase and the indicators the generic strategy builds), each
// computing its real value. Update(value, isNew: false) revises the latest bar instead of adding one.
namespace QuanTAlib;

/// <summary>A timestamped value.</summary>
public readonly record struct TValue(DateTime Time, double Value);

/// <summary>An indicator fed one value at a time.</summary>
public abstract class AbstractBase
{
    private int _bars;

    /// <summary>The latest output.</summary>
    public TValue Last { get; private set; }

    /// <summary>How many bars it takes before the output is meaningful.</summary>
    public int WarmupPeriod { get; protected init; }

    /// <summary>True once WarmupPeriod bars have been fed.</summary>
    public bool IsHot => _bars >= WarmupPeriod;

    /// <summary>Feeds a new bar, or with <paramref name="isNew"/> false revises the latest one.</summary>
    public TValue Update(TValue input, bool isNew = true)
    {
        isNew |= _bars == 0;
        if (isNew) _bars++;
        Last = new TValue(input.Time, Calc(input.Value, isNew));
        return Last;
    }

    /// <summary>The output for the value; state committed by the previous bar stays until the next new bar.</summary>
    protected abstract double Calc(double value, bool isNew);
}

/// <summary>The last <c>size</c> values, the latest revisable.</summary>
internal sealed class Window(int size)
{
    private readonly List<double> _values = new(size + 1);

    public int Count => _values.Count;
    public double this[int i] => _values[i];
    public bool Full => _values.Count == size;

    public void Add(double value, bool isNew)
    {
        if (!isNew && _values.Count > 0) { _values[^1] = value; return; }
        _values.Add(value);
        if (_values.Count > size) _values.RemoveAt(0);
    }

    public double Mean() => _values.Average();

    public double StdDev()
    {
        var mean = Mean();
        return Math.Sqrt(_values.Sum(v => (v - mean) * (v - mean)) / _values.Count);
    }
}

/// <summary>Simple moving average.</summary>
public sealed class Sma : AbstractBase
{
    private readonly Window _w;
    public Sma(int period) { _w = new(period); WarmupPeriod = period; }
    protected override double Calc(double value, bool isNew) { _w.Add(value, isNew); return _w.Mean(); }
}

/// <summary>Exponential moving average, seeded with the first value.</summary>
public sealed class Ema : AbstractBase
{
    private readonly double _alpha;
    private double _committed = double.NaN, _current = double.NaN;
    public Ema(int period) { _alpha = 2.0 / (period + 1); WarmupPeriod = period; }

    protected override double Calc(double value, bool isNew)
    {
        if (isNew) _committed = _current;
        _current = double.IsNaN(_committed) ? value : _committed + _alpha * (value - _committed);
        return _current;
    }
}

/// <summary>Linearly weighted moving average, the latest value weighted most.</summary>
public sealed class Wma : AbstractBase
{
    private readonly Window _w;
    public Wma(int period) { _w = new(period); WarmupPeriod = period; }

    protected override double Calc(double value, bool isNew)
    {
        _w.Add(value, isNew);
        double sum = 0, weights = 0;
        for (var i = 0; i < _w.Count; i++) { sum += _w[i] * (i + 1); weights += i + 1; }
        return sum / weights;
    }
}

/// <summary>Hull moving average: WMA over sqrt(n) of 2·WMA(n/2) − WMA(n).</summary>
public sealed class Hma : AbstractBase
{
    private readonly Wma _half, _full, _smooth;

    public Hma(int period)
    {
        var root = Math.Max(1, (int)Math.Sqrt(period));
        (_half, _full, _smooth) = (new(Math.Max(1, period / 2)), new(period), new(root));
        WarmupPeriod = period + root - 1;
    }

    protected override double Calc(double value, bool isNew)
    {
        var t = new TValue(default, value);
        var raw = 2 * _half.Update(t, isNew).Value - _full.Update(t, isNew).Value;
        return _smooth.Update(new TValue(default, raw), isNew).Value;
    }
}

/// <summary>Relative strength index with Wilder's smoothing (a plain average over the first period).</summary>
public sealed class Rsi : AbstractBase
{
    private readonly int _period;
    private (double Prev, double Gain, double Loss, int N) _committed = (double.NaN, 0, 0, 0), _current = (double.NaN, 0, 0, 0);
    public Rsi(int period) { _period = period; WarmupPeriod = period + 1; }

    protected override double Calc(double value, bool isNew)
    {
        if (isNew) _committed = _current;
        var (prev, gain, loss, n) = _committed;
        if (!double.IsNaN(prev))
        {
            var change = value - prev;
            n++;
            var weight = Math.Min(n, _period);
            gain += (Math.Max(change, 0) - gain) / weight;
            loss += (Math.Max(-change, 0) - loss) / weight;
        }
        _current = (value, gain, loss, n);
        return loss == 0 ? (gain == 0 ? 50 : 100) : 100 - 100 / (1 + gain / loss);
    }
}

/// <summary>Rate of change in percent over the period.</summary>
public sealed class Roc : AbstractBase
{
    private readonly Window _w;
    public Roc(int period) { _w = new(period + 1); WarmupPeriod = period + 1; }

    protected override double Calc(double value, bool isNew)
    {
        _w.Add(value, isNew);
        return _w[0] == 0 ? 0 : (value - _w[0]) / _w[0] * 100;
    }
}

/// <summary>Momentum: the change over the period.</summary>
public sealed class Mom : AbstractBase
{
    private readonly Window _w;
    public Mom(int period) { _w = new(period + 1); WarmupPeriod = period + 1; }
    protected override double Calc(double value, bool isNew) { _w.Add(value, isNew); return value - _w[0]; }
}

/// <summary>Population standard deviation over the period.</summary>
public sealed class StdDev : AbstractBase
{
    private readonly Window _w;
    public StdDev(int period) { _w = new(period); WarmupPeriod = period; }
    protected override double Calc(double value, bool isNew) { _w.Add(value, isNew); return _w.StdDev(); }
}

/// <summary>How many standard deviations the value sits from the period's mean.</summary>
public sealed class Zscore : AbstractBase
{
    private readonly Window _w;
    public Zscore(int period) { _w = new(period); WarmupPeriod = period; }

    protected override double Calc(double value, bool isNew)
    {
        _w.Add(value, isNew);
        var sd = _w.StdDev();
        return sd == 0 ? 0 : (value - _w.Mean()) / sd;
    }
}

/// <summary>Bollinger bands: the period's mean, and that mean ± multiplier standard deviations.</summary>
public sealed class Bbands : AbstractBase
{
    private readonly Window _w;
    private readonly double _multiplier;
    public Bbands(int period, double multiplier) { _w = new(period); _multiplier = multiplier; WarmupPeriod = period; }

    public TValue Upper { get; private set; }
    public TValue Middle { get; private set; }
    public TValue Lower { get; private set; }

    /// <summary>Where the value sits between the bands: 0 at the lower, 1 at the upper.</summary>
    public TValue PercentB { get; private set; }

    protected override double Calc(double value, bool isNew)
    {
        _w.Add(value, isNew);
        double mid = _w.Mean(), width = _multiplier * _w.StdDev();
        Middle = new(default, mid);
        Upper = new(default, mid + width);
        Lower = new(default, mid - width);
        PercentB = new(default, width == 0 ? 0.5 : (value - (mid - width)) / (2 * width));
        return mid;
    }
}

/// <summary>MACD: the fast EMA less the slow one (Last), its signal EMA, and the gap between them.</summary>
public sealed class Macd : AbstractBase
{
    private readonly Ema _fast, _slow, _signal;

    public Macd(int fast, int slow, int signal)
    {
        (_fast, _slow, _signal) = (new(fast), new(slow), new(signal));
        WarmupPeriod = Math.Max(fast, slow) + signal - 1;
    }

    public TValue Signal { get; private set; }
    public TValue Histogram { get; private set; }

    protected override double Calc(double value, bool isNew)
    {
        var t = new TValue(default, value);
        var line = _fast.Update(t, isNew).Value - _slow.Update(t, isNew).Value;
        Signal = _signal.Update(new TValue(default, line), isNew);
        Histogram = new(default, line - Signal.Value);
        return line;
    }
}

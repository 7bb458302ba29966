/*
 * Measures how long one effect id is active across targets as the union of open intervals, not a
 * sum of durations. Each Apply first advances a cursor, banking covered time and dropping expired
 * entries, then opens, refreshes or closes entries; Build adds the still-open stretch up to the
 * window end.
 */
using DpsMeter.Core.Models;

namespace DpsMeter.Core.Engine;

/// <summary>
/// Computes the actual union of open-effect intervals. Re-applying the same effect to the same target extends
/// the open interval instead of counting its full duration again.
/// </summary>
internal sealed class EffectAccumulator
{
    /// <summary>
    /// Entries with an instance id use source 0, so a refresh from any actor overwrites them.
    /// </summary>
    private readonly Dictionary<(int Source, int Target, int InstanceId), OpenEffect> _open = [];
    private readonly HashSet<int> _sources = [];
    private readonly int _id;
    private readonly bool _isDebuff;
    private readonly DateTimeOffset _startedAt;
    private DateTimeOffset _cursor;
    private decimal _unionTicks;
    private int _applications;
    private string _name;

    public EffectAccumulator(int id, bool isDebuff, DateTimeOffset startedAt)
    {
        _id = id; _isDebuff = isDebuff; _startedAt = startedAt; _name = $"Effet #{_id}";
    }

    public bool HasTarget(int target) => _open.Keys.Any(k => k.Target == target);
    public bool HasInstance(int target, int instance) => _open.Keys.Any(k => k.Target == target && k.InstanceId == instance);

    public void Apply(CombatEvent e)
    {
        Advance(e.Timestamp);
        if (!string.IsNullOrWhiteSpace(e.SkillName)) _name = e.SkillName!;
        if (e.Kind == CombatEventKind.BuffApplied)
        {
            // Initial-state events open an interval without counting as an application.
            if (!e.IsInitialState && _applications < int.MaxValue) _applications++;
            _sources.Add(e.IsSourceUnknown ? 0 : e.ActorId);
            // With no duration, the interval stays open until a removal event closes it.
            var expires = e.Duration is { } duration ? TimeWindows.AddClamped(e.Timestamp, duration) : DateTimeOffset.MaxValue;
            _open[(e.EffectInstanceId > 0 ? 0 : e.ActorId, e.TargetId, e.EffectInstanceId)] = new(e.ActorId, expires);
            return;
        }

        // Without an instance id, actor 0 closes every entry on the target; otherwise only that
        // actor's entries close.
        foreach (var k in _open.Where(p => p.Key.Target == e.TargetId
                     && (e.EffectInstanceId > 0 ? p.Key.InstanceId == e.EffectInstanceId : e.ActorId == 0 || p.Value.Source == e.ActorId)).Select(p => p.Key).ToArray())
            _open.Remove(k);
    }

    public EffectSnapshot Build(DateTimeOffset start, DateTimeOffset end)
    {
        var total = _unionTicks + CoveredTicks(_cursor, end);
        var windowSecs = Math.Max(0d, (end - start).TotalSeconds);
        var secs = Math.Min(windowSecs, (double)(total / TimeSpan.TicksPerSecond));
        // A source is reported only when exactly one distinct source applied the effect.
        return new EffectSnapshot(_id, _name, _isDebuff, secs, windowSecs > 0 ? secs / windowSecs * 100 : 0, _applications, _sources.Count == 1 ? _sources.Single() : 0);
    }

    private void Advance(DateTimeOffset at)
    {
        if (at < _startedAt) at = _startedAt;
        // Out-of-order events bank nothing and leave the cursor where it is.
        if (_cursor != default && at < _cursor) return;
        _unionTicks += CoveredTicks(_cursor, at);
        _cursor = at;
        foreach (var k in _open.Where(p => p.Value.ExpiresAt <= at).Select(p => p.Key).ToArray()) _open.Remove(k);
    }

    private decimal CoveredTicks(DateTimeOffset from, DateTimeOffset to)
    {
        if (from == default || to <= from || _open.Count == 0) return 0;
        // Open entries all began by the cursor, so coverage runs unbroken to the latest expiry:
        // cursor 10s, expiry 15s, next event 20s banks 5s.
        var last = _open.Values.Max(effect => effect.ExpiresAt);
        var end = last < to ? last : to;
        return end > from ? (end - from).Ticks : 0;
    }

    private readonly record struct OpenEffect(int Source, DateTimeOffset ExpiresAt);
}

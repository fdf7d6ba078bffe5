/*
 * Coalesces values posted from any thread, so only the newest reaches the consumer through the
 * supplied scheduler. A lock guards one pending slot and a flag that keeps at most one drain
 * queued. Values posted while the consumer runs overwrite each other and trigger one more drain
 * afterwards. After Dispose, posts are dropped and a queued drain exits without consuming.
 */
using System;

namespace TheIsleOverlay.App;

internal sealed class LatestValueUiPump<T> : IDisposable
{
    private readonly Action<Action> _schedule;
    private readonly Action<T> _consume;
    private readonly object _gate = new();
    private T? _latest;
    private bool _hasValue;
    private bool _scheduled;
    private bool _disposed;

    public LatestValueUiPump(Action<Action> schedule, Action<T> consume)
    {
        _schedule = schedule ?? throw new ArgumentNullException(nameof(schedule));
        _consume = consume ?? throw new ArgumentNullException(nameof(consume));
    }

    /// <summary>
    /// Only the post that flips _scheduled from false schedules a drain, and it does so outside the
    /// lock, so the scheduler never runs under it.
    /// </summary>
    public void Post(T value)
    {
        var needsSchedule = false;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _latest = value;
            _hasValue = true;
            if (!_scheduled)
            {
                _scheduled = true;
                needsSchedule = true;
            }
        }
        if (needsSchedule)
        {
            ScheduleDrain();
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _latest = default;
            _hasValue = false;
        }
    }

    private void ScheduleDrain()
    {
        try
        {
            _schedule(DrainOne);
        }
        catch
        {
            // If scheduling throws, the flag is reset so the next Post can try again; the stored
            // value stays pending.
            lock (_gate)
            {
                _scheduled = false;
            }
        }
    }

    private void DrainOne()
    {
        T value;
        lock (_gate)
        {
            if (_disposed || !_hasValue)
            {
                _scheduled = false;
                return;
            }
            value = _latest!;
            _latest = default;
            _hasValue = false;
        }

        try
        {
            _consume(value);
        }
        finally
        {
            // This runs even when the consumer throws, so a value posted meanwhile still gets its
            // own drain.
            var drainAgain = false;
            lock (_gate)
            {
                if (_disposed)
                {
                    _scheduled = false;
                }
                else if (_hasValue)
                {
                    drainAgain = true;
                }
                else
                {
                    _scheduled = false;
                }
            }
            if (drainAgain)
            {
                ScheduleDrain();
            }
        }
    }
}

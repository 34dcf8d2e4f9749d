/*
 * Queues outgoing messages for one sending consumer in three lanes: a small-message FIFO, a bulk
 * FIFO and a single frame slot. A frame put into the slot replaces any frame not yet taken. Every
 * enqueue wakes the consumer through a semaphore capped at one. A producer can wait on WaitSlot
 * until the consumer empties the slot or Close runs.
 */
using System.Collections.Concurrent;

namespace TaltaVo.Services;

internal sealed class Outbox
{
    private readonly ConcurrentQueue<(byte Type, byte[] Payload)> _small = new();
    private readonly ConcurrentQueue<(byte Type, byte[] Payload)> _bulk = new();
    private readonly object _gate = new();
    /// <summary>
    /// The maximum of one makes repeated Wake calls collapse into a single pending signal. The
    /// consumer must therefore drain all lanes after each wake.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0, 1);
    private readonly ManualResetEventSlim _slotFree = new(true);
    private (byte Type, byte[] Payload, uint Id)? _frame;

    public bool SlotFree => _slotFree.IsSet;

    public void WaitSlot(int ms) => _slotFree.Wait(ms);

    public void EnqueueSmall(byte type, byte[] payload)
    {
        _small.Enqueue((type, payload));
        Wake();
    }

    public bool TryDequeueSmall(out byte type, out byte[] payload)
    {
        if (_small.TryDequeue(out var item)) { type = item.Type; payload = item.Payload; return true; }
        type = 0; payload = Array.Empty<byte>();
        return false;
    }

    public void EnqueueBulk(byte type, byte[] payload)
    {
        _bulk.Enqueue((type, payload));
        Wake();
    }

    public bool TryDequeueBulk(out byte type, out byte[] payload)
    {
        if (_bulk.TryDequeue(out var item)) { type = item.Type; payload = item.Payload; return true; }
        type = 0; payload = Array.Empty<byte>();
        return false;
    }

    public bool HasBulk => !_bulk.IsEmpty;
    public bool HasSmall => !_small.IsEmpty;
    public int BulkCount => _bulk.Count;

    /// <summary>
    /// Overwrites an untaken frame, so only the newest one is sent. Clearing slotFree under the
    /// lock keeps it consistent with TryTakeFrame.
    /// </summary>
    public void PutFrame(byte type, byte[] payload, uint id)
    {
        lock (_gate)
        {
            _frame = (type, payload, id);
            _slotFree.Reset();
        }
        Wake();
    }

    public bool TryTakeFrame(out byte type, out byte[] payload, out uint id)
    {
        lock (_gate)
        {
            if (_frame is null) { type = 0; payload = Array.Empty<byte>(); id = 0; return false; }
            type = _frame.Value.Type;
            payload = _frame.Value.Payload;
            id = _frame.Value.Id;
            _frame = null;
            _slotFree.Set();
            return true;
        }
    }

    public Task<bool> WaitAsync(int ms, CancellationToken ct) => _signal.WaitAsync(ms, ct);

    public void Wake()
    {
        // Two callers can both see zero, so the losing Release throws SemaphoreFullException,
        // which is swallowed.
        if (_signal.CurrentCount == 0)
            try { _signal.Release(); } catch (SemaphoreFullException) { }
    }

    /// <summary>
    /// Sets the slot free even while a frame is pending, so WaitSlot callers return. It also wakes
    /// the consumer.
    /// </summary>
    public void Close()
    {
        _slotFree.Set();
        Wake();
    }
}

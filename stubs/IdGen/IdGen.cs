// Stand-in for the IdGen package, which is not served here: snowflake ids made of the ticks since an
// epoch, the generator's id and a sequence within one tick.
using System;
using System.Threading;

namespace IdGen;

/// <summary>
/// Creates unique ids.
/// </summary>
public interface IIdGenerator<out T>
{
    T CreateId();
}

/// <summary>
/// Bits of the timestamp, the generator id and the sequence; they add up to 63.
/// </summary>
public class IdStructure(byte timestampBits, byte generatorIdBits, byte sequenceBits)
{
    public byte TimestampBits { get; } = timestampBits;

    public byte GeneratorIdBits { get; } = generatorIdBits;

    public byte SequenceBits { get; } = sequenceBits;
}

/// <summary>
/// Ticks of a given length since an epoch.
/// </summary>
public class DefaultTimeSource(DateTimeOffset epoch, TimeSpan tickDuration)
{
    public long GetTicks() => (DateTimeOffset.UtcNow - epoch).Ticks / tickDuration.Ticks;
}

/// <summary>
/// Options of an <see cref="IdGenerator"/>.
/// </summary>
public class IdGeneratorOptions(IdStructure idStructure, DefaultTimeSource timeSource)
{
    public IdStructure IdStructure { get; } = idStructure;

    public DefaultTimeSource TimeSource { get; } = timeSource;
}

/// <summary>
/// Thread-safe snowflake id generator: ids are unique and rising.
/// </summary>
public class IdGenerator(int generatorId, IdGeneratorOptions options) : IIdGenerator<long>
{
    private readonly Lock _lock = new();
    private long _lastTick = -1;
    private int _sequence;

    public long CreateId()
    {
        var structure = options.IdStructure;
        lock (_lock)
        {
            var tick = options.TimeSource.GetTicks();
            if (tick < _lastTick)
                throw new InvalidOperationException("Clock moved backwards.");
            if (tick == _lastTick && ++_sequence >= 1 << structure.SequenceBits)
            {
                while (tick <= _lastTick)
                {
                    Thread.Yield();
                    tick = options.TimeSource.GetTicks();
                }
            }
            if (tick != _lastTick)
                _sequence = 0;
            _lastTick = tick;
            return (tick << (structure.GeneratorIdBits + structure.SequenceBits))
                   | ((long)generatorId << structure.SequenceBits)
                   | (long)_sequence;
        }
    }
}

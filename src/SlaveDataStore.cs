namespace Draverio.Modbus;

/// <summary>
/// Thread-safe in-memory store of coils, discrete inputs, holding registers and input registers.
/// Addressing: start + count must fit in the configured area size.
/// Creates an instance with <c>coilCount</c> coils, <c>discreteInputCount</c> discrete inputs,
/// <c>holdingRegisterCount</c> holding registers, and <c>inputRegisterCount</c> input registers, all zero.
/// Read/Write is protected by a single lock to guarantee atomicity for multi-register operations.
/// </summary>
public sealed class SlaveDataStore : ISlaveDataStore
{
    private readonly ushort[] _coils;
    private readonly ushort[] _discreteInputs;
    private readonly ushort[] _holdingRegisters;
    private readonly ushort[] _inputRegisters;
    private readonly object _gate = new();

    /// <summary>
    /// Every area needs at least one entry; all values start at zero.
    /// </summary>
    public SlaveDataStore(int coilCount = 10000, int discreteInputCount = 10000, int holdingRegisterCount = 10000, int inputRegisterCount = 10000)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(coilCount);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(discreteInputCount);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(holdingRegisterCount);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(inputRegisterCount);
        _coils = new ushort[coilCount];
        _discreteInputs = new ushort[discreteInputCount];
        _holdingRegisters = new ushort[holdingRegisterCount];
        _inputRegisters = new ushort[inputRegisterCount];
    }

    /// <summary>
    /// Reads work on all four kinds, including the read-only ones.
    /// </summary>
    public bool TryRead(RegisterKind kind, ushort start, ushort count, Span<ushort> destination)
    {
        // A destination that is too small is a caller bug and throws, while a range out of bounds
        // returns false.
        if (destination.Length < count)
            throw new ArgumentException(
                $"Destination {destination.Length} is smaller than count {count}.",
                nameof(destination));

        // One lock covers every area, so a multi-register read never sees a half-applied write.
        lock (_gate)
        {
            var area = Area(kind);
            // Computed as int, so start + count cannot wrap; for example 65535 + 2 is 65537 and
            // exceeds the area.
            if (start + count > area.Length) return false;
            area.AsSpan(start, count).CopyTo(destination);
            return true;
        }
    }

    public bool TryWriteSingle(RegisterKind kind, ushort address, ushort value)
    {
        lock (_gate)
        {
            // Null for read-only kinds, so discrete inputs and input registers cannot be written
            // by clients.
            var area = WritableArea(kind);
            if (area is null || address >= area.Length) return false;
            area[address] = Normalize(kind, value);
            return true;
        }
    }

    public bool TryWriteMulti(RegisterKind kind, ushort start, ReadOnlySpan<ushort> values)
    {
        lock (_gate)
        {
            var area = WritableArea(kind);
            // Reject an empty write — not legal for any write function code.
            if (area is null || values.Length == 0 || start + values.Length > area.Length) return false;
            for (int i = 0; i < values.Length; i++)
                area[start + i] = Normalize(kind, values[i]);
            return true;
        }
    }

    /// <summary>
    /// Unknown enum values throw, which the server reports as SlaveDeviceFailure.
    /// </summary>
    private ushort[] Area(RegisterKind kind) => kind switch
    {
        RegisterKind.Coil => _coils,
        RegisterKind.DiscreteInput => _discreteInputs,
        RegisterKind.HoldingRegister => _holdingRegisters,
        RegisterKind.InputRegister => _inputRegisters,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
    };

    /// <summary>
    /// Returns the writable mutable array for the given kind, or null if the kind is read-only (Discrete Input / Input Register).
    /// Writes to a read-only kind are rejected — the host application updates those areas through
    /// <see cref="SetReadOnlyArea"/>.
    /// </summary>
    private ushort[]? WritableArea(RegisterKind kind) => kind switch
    {
        RegisterKind.Coil => _coils,
        RegisterKind.HoldingRegister => _holdingRegisters,
        _ => null
    };

    /// <summary>
    /// Host-controlled update of a read-only Modbus area (Discrete Input / Input Register).
    /// Use this to simulate sensor inputs or device telemetry.
    /// Returns true on success; false on out-of-range or unsupported kind.
    /// </summary>
    public bool SetReadOnlyArea(RegisterKind kind, ushort start, ReadOnlySpan<ushort> values)
    {
        lock (_gate)
        {
            ushort[]? area = kind switch
            {
                RegisterKind.DiscreteInput => _discreteInputs,
                RegisterKind.InputRegister => _inputRegisters,
                _ => null
            };
            // Same all-or-nothing rule as TryWriteMulti; an empty span returns false.
            if (area is null || values.Length == 0 || start + values.Length > area.Length) return false;
            for (int i = 0; i < values.Length; i++)
                area[start + i] = Normalize(kind, values[i]);
            return true;
        }
    }

    /// <summary>
    /// Normalizes coil and discrete input values to 0 (OFF) / 1 (ON) at every write path.
    /// Any non-zero input is treated as "on" (1). Register values are stored unchanged.
    /// </summary>
    private static ushort Normalize(RegisterKind kind, ushort value) =>
        kind is RegisterKind.Coil or RegisterKind.DiscreteInput
            ? (value != 0 ? (ushort)1 : (ushort)0)
            : value;
}

namespace Draverio.Modbus;

/// <summary>Data areas of one slave served by <see cref="ModbusTcpServer"/>.</summary>
public interface ISlaveDataStore
{
    /// <summary>
    /// Returns false when the range is out of bounds; the server answers that with
    /// IllegalDataAddress.
    /// </summary>
    bool TryRead(RegisterKind kind, ushort start, ushort count, Span<ushort> destination);

    bool TryWriteSingle(RegisterKind kind, ushort address, ushort value);

    bool TryWriteMulti(RegisterKind kind, ushort start, ReadOnlySpan<ushort> values);

    /// <summary>
    /// Host-side path for the areas clients cannot write.
    /// </summary>
    bool SetReadOnlyArea(RegisterKind kind, ushort start, ReadOnlySpan<ushort> values);
}

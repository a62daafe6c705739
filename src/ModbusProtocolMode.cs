namespace Draverio.Modbus;

/// <summary>Modbus wire protocol variant.</summary>
public enum ModbusProtocolMode
{
    /// <summary>Modbus TCP: MBAP header over TCP.</summary>
    ModbusTcp,

    /// <summary>Modbus RTU-over-TCP tunnel: RTU PDU + CRC over TCP.</summary>
    ModbusRtuOverTcp,

    /// <summary>Modbus RTU: PDU + CRC over serial.</summary>
    ModbusRTU
}

/// <summary>Register kind for word-oriented data areas.</summary>
public enum RegisterKind
{
    /// <summary>Coil (FC 01 read / FC 05 write / FC 15 multi-write) — 1-bit read/write.</summary>
    Coil = 0,

    /// <summary>Discrete Input (FC 02) — 1-bit read-only.</summary>
    DiscreteInput = 1,

    /// <summary>Holding Register (FC 03 read / FC 06 / FC 16 write) — 16-bit word.</summary>
    HoldingRegister = 4,

    /// <summary>Input Register (FC 04) — 16-bit read-only.</summary>
    InputRegister = 3
}

/// <summary>Byte/word ordering of a multi-register value.</summary>
public enum WordOrder
{
    /// <summary>Default wire order (high word first).</summary>
    ABCD = 0,

    /// <summary>Byte-swap within each 16-bit word.</summary>
    BADC = 1,

    /// <summary>Low word first (word-swap).</summary>
    CDAB = 2,

    /// <summary>Byte- and word-swapped.</summary>
    DCBA = 3
}

/// <summary>Supported data types for read/write configuration.</summary>
public enum ModbusDataType
{
    /// <summary>16-bit signed.</summary>
    Int16 = 1,

    /// <summary>16-bit unsigned.</summary>
    UInt16 = 2,

    /// <summary>32-bit signed.</summary>
    Int32 = 3,

    /// <summary>32-bit unsigned.</summary>
    UInt32 = 4,

    /// <summary>32-bit IEEE 754 float.</summary>
    Float32 = 5,

    /// <summary>64-bit signed integer.</summary>
    Int64 = 6,

    /// <summary>64-bit IEEE 754 double.</summary>
    Float64 = 7,

    /// <summary>1-bit boolean (Coil / Discrete Input).</summary>
    Bit = 8,

    /// <summary>64-bit unsigned integer.</summary>
    UInt64 = 9
}

/// <summary>Standard Modbus exception response codes.</summary>
public enum ModbusExceptionCode : byte
{
    /// <summary>Illegal function — the server does not support the requested function code.</summary>
    IllegalFunction = 0x01,

    /// <summary>Illegal data address — the starting address or any element in the range is out of bounds.</summary>
    IllegalDataAddress = 0x02,

    /// <summary>Illegal data value — the PDU contents or count are invalid (e.g. count == 0).</summary>
    IllegalDataValue = 0x03,

    /// <summary>Server device failure — an unrecoverable error occurred on the server.</summary>
    SlaveDeviceFailure = 0x04,

    /// <summary>Acknowledge — the server accepted the request and will process it later (delay response).</summary>
    Acknowledge = 0x05,

    /// <summary>Server device busy — the server is processing a previous request and cannot accept a new one.</summary>
    SlaveDeviceBusy = 0x06,

    /// <summary>Memory parity error — a memory parity error was detected on the server.</summary>
    MemoryParityError = 0x08,

    /// <summary>Gateway path unavailable — gateway path is not available for the requested route.</summary>
    GatewayPathUnavailable = 0x0A,

    /// <summary>Gateway target device failed to respond — gateway target device failed to respond.</summary>
    GatewayTargetNoResponse = 0x0B
}

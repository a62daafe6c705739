/*
 * Checks ValueConverter: encoding is the inverse of reading raw registers and applying scale and
 * offset, each word order lays out words and bytes as its name says, out-of-range values are
 * refused, and bits and digital values are read and normalized.
 */
namespace Draverio.Modbus.Tests;

public class ValueConverterTests
{
    [Fact]
    public void TryEncode_IsTheInverseOfReadRawAndApplyScale()
    {
        foreach (WordOrder order in Enum.GetValues<WordOrder>())
        {
            foreach (ModbusDataType type in new[] { ModbusDataType.Int16, ModbusDataType.UInt16, ModbusDataType.Int32, ModbusDataType.UInt32, ModbusDataType.Int64, ModbusDataType.UInt64, ModbusDataType.Float32, ModbusDataType.Float64 })
            {
                // For each type, 25.5 with scale 0.1 and offset 5 must decode back to 25.5 to five
                // places, and must take as many registers as RegisterCount says.
                Assert.True(ValueConverter.TryEncode(25.5, type, order, 0.1, 5, out ushort[] regs));
                Assert.Equal(ValueConverter.RegisterCount(type), regs.Length);
                Assert.Equal(25.5, ValueConverter.ApplyScale(ValueConverter.ReadRaw(regs, type, order), 0.1, 5), 5);
            }
        }
        Assert.True(ValueConverter.TryEncode(-1, ModbusDataType.Int16, WordOrder.ABCD, 1, 0, out ushort[] minusOne));
        // -1 as Int16 is the two's complement 0xFFFF.
        Assert.Equal(new ushort[] { 0xFFFF }, minusOne);
    }

    [Theory]
    [InlineData(WordOrder.ABCD, 0x1234, 0x5678)]
    [InlineData(WordOrder.BADC, 0x3412, 0x7856)]
    [InlineData(WordOrder.CDAB, 0x5678, 0x1234)]
    [InlineData(WordOrder.DCBA, 0x7856, 0x3412)]
    public void WordOrders_LayOutTheWords(WordOrder order, int first, int second)
    {
        // ABCD keeps the high word first, BADC swaps the bytes in each word, CDAB swaps the words,
        // and DCBA does both.
        Assert.True(ValueConverter.TryEncode(0x12345678, ModbusDataType.Int32, order, 1, 0, out ushort[] regs));
        Assert.Equal(new[] { (ushort)first, (ushort)second }, regs);
        Assert.Equal(0x12345678, ValueConverter.ReadRaw(regs, ModbusDataType.Int32, order));
    }

    /// <summary>
    /// Each value lies just outside the type's range, is not a number, or is past float's largest
    /// value; Bit cannot be encoded at all.
    /// </summary>
    [Theory]
    [InlineData(ModbusDataType.Int16, 32768)]
    [InlineData(ModbusDataType.UInt16, -1)]
    [InlineData(ModbusDataType.UInt16, 65536)]
    [InlineData(ModbusDataType.Int32, 2147483648d)]
    [InlineData(ModbusDataType.UInt32, 4294967296d)]
    [InlineData(ModbusDataType.UInt64, -1)]
    [InlineData(ModbusDataType.Int64, double.NaN)]
    [InlineData(ModbusDataType.Float32, 1e300)]
    [InlineData(ModbusDataType.Bit, 1)]
    public void TryEncode_RefusesWhatTheTypeCannotHold(ModbusDataType type, double value)
    {
        Assert.False(ValueConverter.TryEncode(value, type, WordOrder.ABCD, 1, 0, out _));
    }

    [Fact]
    public void ReadRaw_Bit_AndDigitalValues()
    {
        // 0x0005 is binary 101, so bit 2 is 1 and bit 1 is 0.
        Assert.Equal(1, ValueConverter.ReadRaw([0x0005], ModbusDataType.Bit, WordOrder.ABCD, 2));
        Assert.Equal(0, ValueConverter.ReadRaw([0x0005], ModbusDataType.Bit, WordOrder.ABCD, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => ValueConverter.ReadRaw([1], ModbusDataType.Bit, WordOrder.ABCD));
        // Int32 needs two registers, and one is too few.
        Assert.Throws<ArgumentException>(() => ValueConverter.ReadRaw([1], ModbusDataType.Int32, WordOrder.ABCD));

        // 1.0 and false are accepted as digital values; 2 and the string "1" are not.
        Assert.True(ValueConverter.TryNormalizeDigital(1.0, out bool on) && on);
        Assert.True(ValueConverter.TryNormalizeDigital(false, out bool off) && !off);
        Assert.False(ValueConverter.TryNormalizeDigital(2, out _));
        Assert.False(ValueConverter.TryNormalizeDigital("1", out _));
    }
}

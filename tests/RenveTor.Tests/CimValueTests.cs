using RenveTor.Management.Cim;

namespace RenveTor.Tests;

public class CimValueTests
{
    [Fact]
    public void Dmtf_dates_are_read_at_their_offset_and_given_in_utc()
    {
        var east = CimDateTimeParser.ParseDmtfDateTime("20250314081502.123456+060")!.Value;
        Assert.Equal(new DateTime(2025, 3, 14, 7, 15, 2).AddTicks(1234560), east);
        Assert.Equal(DateTimeKind.Utc, east.Kind);
        Assert.Equal(new DateTime(2025, 3, 14, 13, 15, 2), CimDateTimeParser.ParseDmtfDateTime("20250314081502.000000-300"));

        // No sign: the time stays this machine's local time.
        var local = CimDateTimeParser.ParseDmtfDateTime("20250314081502.000000*000")!.Value;
        Assert.Equal((new DateTime(2025, 3, 14, 8, 15, 2), DateTimeKind.Local), (local, local.Kind));

        Assert.Null(CimDateTimeParser.ParseDmtfDateTime("20250314081502.000000"));
        Assert.Throws<FormatException>(() => CimDateTimeParser.ParseDmtfDateTime("2025031408150x.000000+000"));
    }

    [Fact]
    public void Values_go_out_and_come_back_in_the_variant_types_wmi_uses()
    {
        var cases = new (object? Sent, object? Read)[]
        {
            (null, null), ("C:\\Tools", "C:\\Tools"), (true, true), (false, false), (42, 42),
            // uint keeps its bits in VT_I4; ushort in VT_I2.
            (uint.MaxValue, -1), ((ushort)65535, (short)-1), ((byte)200, (byte)200),
            // 64-bit integers travel as decimal strings, other values as invariant text.
            (1234567890123L, "1234567890123"), (ulong.MaxValue, "18446744073709551615"), (1.5, "1.5"),
        };
        foreach (var (sent, read) in cases)
        {
            var v = VariantConvert.FromObject(sent);
            try { Assert.Equal(read, VariantConvert.ToObject(in v)); }
            finally { WmiInterop.VariantClear(ref v); }
        }
    }

    [Fact]
    public void Scalars_wmi_hands_out_are_read_by_their_variant_type()
    {
        static object? Read(ushort vt, long bits) => VariantConvert.ToObject(new VARIANT { VarType = vt, val = (nint)bits });

        Assert.Equal(-1, Read(19, 0xFFFFFFFF));                                  // VT_UI4
        Assert.Equal(2.5, Read(5, BitConverter.DoubleToInt64Bits(2.5)));        // VT_R8
        Assert.Equal(1.5f, Read(4, BitConverter.SingleToInt32Bits(1.5f)));      // VT_R4
        Assert.Equal("-5", Read(20, -5));                                       // VT_I8
        Assert.Equal(true, Read(11, 0xFFFF));                                   // VT_BOOL
        Assert.Null(Read(7, 1));                                                // VT_DATE is not read
        Assert.Null(Read(0x2008, 0));                                           // a null safearray
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CalroVan;
using Xunit;

/// <summary>The calibration maths of InterfaceBase that every driver uses.</summary>
public class CalibrationTests
{
    /// <summary>Reaches the protected helpers through a concrete driver.</summary>
    class Maths : InterfaceExampleData
    {
        public Maths() : base(false, "") { }
        public bool Parse(byte[] buf, ref SensorCalInfo sci, bool bExtended) => ParseCalTable(buf, ref sci, bExtended);
        public int Bcd(int x) => ToBcd(x);
        public int FromBcdValue(int x) => FromBcd(x);
    }

    readonly Maths m_maths = new Maths();

    static byte[] Float(float f) => BitConverter.GetBytes(f).Reverse().ToArray();

    /// <summary>
    /// A table: 4 header bytes, dps 2, the points, the step encoding, first and last value
    /// (most significant byte first), first ADC, the steps, name and units ended by CR, sensor
    /// id, class, and for an extended table the sensor type and settle time.
    /// </summary>
    static byte[] Table(int nPoints, int nEncoding, byte[] steps, bool bExtended)
    {
        var l = new List<byte> { 0, 0, 0, 0, 2, (byte)nPoints, (byte)nEncoding };
        l.AddRange(Float(-10f));
        l.AddRange(Float(110f));
        l.AddRange(new byte[] { 0x01, 0x2C });
        l.AddRange(steps);
        l.AddRange(Encoding.ASCII.GetBytes("Temp\rC\r"));
        l.AddRange(new byte[] { 0x12, 0x34, 3 });
        if (bExtended)
            l.AddRange(new byte[] { 1, 5 });
        return l.ToArray();
    }

    public static IEnumerable<object[]> Encodings() => new[]
    {
        new object[] { 1, new byte[] { 0x01, 0x00, 0x00, 0x20, 0x12, 0x34 }, new[] { 256, 32, 4660 } },
        new object[] { 2, new byte[] { 200, 7, 0 }, new[] { 200, 7, 0 } },
        new object[] { 4, new byte[] { 0x3A, 0xF0 }, new[] { 3, 10, 15 } },
    };

    [Theory]
    [MemberData(nameof(Encodings))]
    public void ParseCalTableReadsEachStepEncoding(int nEncoding, byte[] steps, int[] anExpected)
    {
        var sci = new InterfaceBase.SensorCalInfo();
        Assert.True(m_maths.Parse(Table(4, nEncoding, steps, true), ref sci, true));
        Assert.Equal(anExpected, sci.nCalData);
        Assert.Equal((2, 4, -10f, 110f, 300), (sci.nDps, sci.nNumCalPoints, sci.fFirst, sci.fLast, sci.nFirstADC));
        Assert.Equal(("Temp", "C", 0x1234, (InterfaceBase.SensorClass)3), (sci.strName, sci.strUnits, sci.nSensorID, sci.nSensorClass));
        Assert.Equal(((InterfaceBase.SensorType)1, 500), (sci.nSensorType, sci.nSettleTime));

        sci = new InterfaceBase.SensorCalInfo();
        Assert.True(m_maths.Parse(Table(4, nEncoding, steps, false), ref sci, false));
        Assert.Equal((InterfaceBase.SensorType.None, 0), (sci.nSensorType, sci.nSettleTime));
    }

    [Fact]
    public void ParseCalTableRejectsEveryTruncatedOrBadTable()
    {
        byte[] full = Table(4, 1, new byte[] { 0x01, 0x00, 0x00, 0x20, 0x12, 0x34 }, true);
        var sci = new InterfaceBase.SensorCalInfo();
        // Cut anywhere (header, steps, name, units, id, class, type, settle) it fails.
        for (int n = 0; n < full.Length; n++)
            Assert.False(m_maths.Parse(full.Take(n).ToArray(), ref sci, true), "length " + n);
        Assert.False(m_maths.Parse(null, ref sci, true));
        Assert.False(m_maths.Parse(Table(4, 3, new byte[] { 1, 1, 1, 1, 1, 1 }, true), ref sci, true));
        Assert.False(m_maths.Parse(Table(0, 1, new byte[] { 1, 1, 1, 1, 1, 1 }, true), ref sci, true));
    }

    static InterfaceBase.SensorCalInfo Sci() => new InterfaceBase.SensorCalInfo
    {
        fFirst = 0, fLast = 100, nNumCalPoints = 3, nFirstADC = 1000, nCalData = new[] { 1000, 3000 }
    };

    [Theory]
    [InlineData(500, 0f)]          // below the table
    [InlineData(1000, 0f)]
    [InlineData(1500, 25f)]        // first segment
    [InlineData(2000, 50f)]        // on a point
    [InlineData(3500, 75f)]        // second, wider segment
    [InlineData(5000, 100f)]
    [InlineData(9000, 100f)]       // above the table
    public void CalibrateAndReverseFollowTheTable(int nRaw, float fCal)
    {
        var sci = Sci();
        Assert.Equal(fCal, m_maths.Calibrate(nRaw, ref sci), 3);
        Assert.Equal(Math.Min(Math.Max(nRaw, 1000), 5000), m_maths.ReverseCalibValue(fCal, ref sci));
    }

    [Fact]
    public void BcdBothWays()
    {
        Assert.Equal(0x45, m_maths.Bcd(45));
        Assert.Equal(0x09, m_maths.Bcd(9));
        Assert.Equal(45, m_maths.FromBcdValue(0x45));
        Assert.Equal(45, m_maths.FromBcdValue(0x145));
    }
}

using System;
using System.Linq;
using System.Windows.Forms;
using CalroVan;
using TestShared;
using Xunit;

/// <summary>
/// Tests in one collection do not run in parallel, because they share static state.
/// </summary>
[Collection("CalroVan statics")]
public class ExampleDataTests : CalroVanTestBase
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test starts with an unopened driver.
    /// </summary>
    readonly InterfaceExampleData m_if = new InterfaceExampleData(false, "");

    [Fact]
    public void OpenGivesNamedChannelsWhoseReadingsMoveAsSineWaves()
    {
        Assert.True(m_if.Open());
        string strModel, strFirmware;
        Assert.True(m_if.ReadLoggerString(out strModel, out strFirmware));
        Assert.Equal("Example data", strModel);
        for (int ch = 0; ch < m_if.GetCapabilities().nNumChannels; ch++)
        {
            string strName, strUnits;
            float fMin, fMax;
            int nDps, nId;
            bool bNoSensor;
            InterfaceBase.SensorClass sc;
            Assert.True(m_if.GetAnalogueChannelInfo(ch, out strName, out strUnits, out fMin, out fMax, out nDps, out sc, out nId, out bNoSensor));
            Assert.Equal("Example sensor " + (ch + 1), strName);
            Assert.Equal(("%", 0f, 100f, 2), (strUnits, fMin, fMax, nDps));
        }

        // Channel n repeats every 360 / (n + 1) reads, so 100 reads cover several cycles on the
        // faster channels.
        for (int nRead = 0; nRead < 100; nRead++)
        {
            Assert.True(m_if.ReadAllChannels());
            for (int ch = 0; ch < 4; ch++)
            {
                float fVal;
                Assert.True(m_if.GetAnalogueCalibratedValue(ch, out fVal));
                Assert.Equal(Wave(nRead, ch), fVal, 0.001);
            }
        }
        int nRaw;
        Assert.True(m_if.GetReverseCalibratedValue(0, 25, out nRaw));
        // 25 % of 65535 is about 16383.75. The range allows for rounding either way.
        Assert.InRange(nRaw, 16382, 16385);
    }

    /// <summary>Channel n moves n+1 degrees per read, mid-scale at 50 %.</summary>
    static double Wave(int nRead, int ch)
    {
        // Truncating to int matches a device raw value. Example: read 90 on channel 0 gives 65535,
        // which is 100 %. Read 0 gives 32768, a little over 50 %.
        double fRaw = (int)(32768 + 32767 * Math.Sin(Math.PI * 2 * ((nRead * (ch + 1)) % 360) / 360));
        // Raw 0 to 65535 maps to 0 to 100 %.
        return fRaw * 100 / 65535;
    }

    [Fact]
    public void CapabilityAndChoiceTablesCarryTheirLabels()
    {
        InterfaceBase.Capabilities caps = m_if.GetCapabilities();
        Assert.Equal(("ExampleData", 4, true, 1001, 2), (caps.strName, caps.nNumChannels, caps.bDoesLogging, caps.nMaxNumSamples, caps.nNumTimingChannels));

        InterfaceBase.BasicRTI[] aRti;
        m_if.GetBasicRealTimeChoices(out aRti);
        Assert.Equal(("10 seconds", TimeSpan.FromSeconds(10), 200), (aRti[0].strDuration, aRti[0].tsDuration, aRti[0].nNumSamples));
        Assert.Equal(("35 days", TimeSpan.FromDays(35)), (aRti[29].strDuration, aRti[29].tsDuration));
        m_if.GetAdvancedDurations(out aRti);
        Assert.Equal(("1 minute", TimeSpan.FromMinutes(1)), (aRti[3].strDuration, aRti[3].tsDuration));

        // Each interval is labelled with its own length.
        InterfaceBase.AdvancedII[] aAii;
        m_if.GetAdvancedRealTimeIntersamples(out aAii);
        Assert.Equal(17, aAii.Length);
        Assert.Equal(("50 ms", TimeSpan.FromMilliseconds(50)), (aAii[0].strIntersample, aAii[0].tsIntersample));
        Assert.Equal(("1 second", TimeSpan.FromSeconds(1)), (aAii[4].strIntersample, aAii[4].tsIntersample));
        Assert.Equal(("60 minutes", TimeSpan.FromHours(1)), (aAii[16].strIntersample, aAii[16].tsIntersample));

        InterfaceBase.ScopeInfo[] aSi;
        m_if.GetScopeIntersamples(out aSi);
        // Scope intervals in whole milliseconds.
        Assert.Equal(new[] { 20, 50, 100, 200, 500 }, aSi.Select(s => (int)s.tsIntersample.TotalMilliseconds));
    }

    [Fact]
    public void RetrieveShowsTheDataSetsInDialogRetrieveAndGivesTheChosenSet()
    {
        InterfaceBase.RetrieveDataType type = InterfaceBase.RetrieveDataType.Timing;
        bool bOk = false;
        int nRows = 0;

        // The handler counts the list rows, then closes the dialog with OK so the call can return.
        var forms = Ui.WithModals(() => bOk = m_if.RetrieveDataSet_Open(out type), f =>
        {
            nRows = Ui.Find<ListView>(f).Single().Items.Count;
            f.DialogResult = DialogResult.OK;
        });

        Assert.IsType<DialogRetrieve>(Assert.Single(forms));
        // The example data offers three data sets.
        Assert.Equal(3, nRows);
        Assert.True(bOk);
        // type starts as Timing, so this shows the out value was written.
        Assert.Equal(InterfaceBase.RetrieveDataType.Continuous, type);

        int nChannels, nSamples, nPre;
        bool bPre;
        TimeSpan tsInterval;
        DateTime dtStart;
        string strDescription;
        Assert.True(m_if.RetrieveDataSet_GetAnalogueInfo(out nChannels, out nSamples, out bPre, out nPre, out tsInterval, out dtStart, out strDescription));
        Assert.Equal((4, 100, TimeSpan.FromSeconds(1), DateTime.Today), (nChannels, nSamples, tsInterval, dtStart));
        string strName, strUnits;
        float fMin, fMax;
        int nDps, nId;
        InterfaceBase.SensorClass sc;
        Assert.True(m_if.RetrieveDataSet_GetAnalogueChannelInfo(3, out strName, out strUnits, out fMin, out fMax, out nDps, out sc, out nId));
        Assert.Equal(("Example sensor 4", "%", 0f, 100f), (strName, strUnits, fMin, fMax));
        // Index 4 is past the four channels, so it fails.
        Assert.False(m_if.RetrieveDataSet_GetAnalogueChannelInfo(4, out strName, out strUnits, out fMin, out fMax, out nDps, out sc, out nId));

        float[] afData = new float[nChannels];
        for (int nRead = 0; nRead < nSamples; nRead++)
        {
            Assert.True(m_if.RetrieveDataSet_GetAnalogueSamples(ref afData));
            for (int ch = 0; ch < nChannels; ch++)
                Assert.Equal(Wave(nRead, ch), afData[ch], 0.001);
        }
        Assert.True(m_if.RetrieveDataSet_Close());
    }
}

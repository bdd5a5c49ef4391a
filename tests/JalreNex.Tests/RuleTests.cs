using System;
using System.Drawing;
using System.IO;
using System.Linq;
using JalreNex;
using TestShared;
using Xunit;

/// <summary>Rules and error paths the JalreNex jobs rest on.</summary>
[Collection("JalreNex statics")]
public class RuleTests : JalreNexTestBase
{
    [Fact]
    public void CommaFileReaderGrowsItsFieldBufferAndClearsItForTheNextLine()
    {
        string strFile = WriteFile("fields.txt", "a,b,c,d,e,f\nx,y\n");
        using (var cf = new CommaFileReader(CommaFileReader.FileType.CommasOnly, strFile))
        {
            string strID, strFull;
            string[] astrP;
            cf.ReadStringParameters(out strID, out astrP, out strFull);
            Assert.Null(strID);
            // The array is padded with nulls to eight slots.
            Assert.Equal(new[] { "a", "b", "c", "d", "e", "f", null, null }, astrP);
            cf.ReadStringParameters(out strID, out astrP, out strFull);
            // Slots filled by the longer line before are reset to null.
            Assert.Equal(new[] { "x", "y", null, null, null, null, null, null }, astrP);
        }
    }

    [Fact]
    public void EscapedCommasAndLineBreaksSurviveAField()
    {
        string strRaw = "line1\r\nhas, comma";
        string strEscaped = CommaFileReader.StringConvertToEscape(strRaw);
        // CR, LF and comma become \r, \n and \c, so the field holds no raw comma or line break.
        Assert.Equal("line1\\r\\nhas\\c comma", strEscaped);

        string strFile = WriteFile("escaped.txt", "Note=" + strEscaped + ",second\n");
        using (var cf = new CommaFileReader(CommaFileReader.FileType.Equals, strFile))
        {
            string strID, strFull;
            string[] astrP;
            cf.ReadStringParameters(out strID, out astrP, out strFull);
            Assert.Equal("Note", strID);
            // strFull is everything after the '='.
            Assert.Equal(strEscaped + ",second", strFull);
            Assert.Equal("second", astrP[1]);
            Assert.Equal(strRaw, CommaFileReader.StringConvertFromEscape(astrP[0]));
        }
    }

    [Fact]
    public void ConfigStringLookupOfAMissingKeyGivesNull()
    {
        ApplicationConfigStrings.ReadInValues(WriteFile("config.txt", "RuleAlpha=1\nRuleZulu=2\n"));
        Assert.Equal("2", ApplicationConfigStrings.Get("RuleZulu"));
        // A key that sorts between the two present ones is still not found.
        Assert.Null(ApplicationConfigStrings.Get("RuleMike"));
    }

    [Fact]
    public void ConfigStringsFromASecondFileKeepTheFirstFilesKeys()
    {
        // All 70 keys from the first file must survive reading the second.
        ApplicationConfigStrings.ReadInValues(WriteFile("first.txt", string.Concat(Enumerable.Range(0, 70).Select(i => "First" + i + "=" + i + "\n"))));
        ApplicationConfigStrings.ReadInValues(WriteFile("second.txt", "Second=s\n"));
        Assert.Equal("s", ApplicationConfigStrings.Get("Second"));
        Assert.All(Enumerable.Range(0, 70), i => Assert.Equal(i.ToString(), ApplicationConfigStrings.Get("First" + i)));
    }

    [Fact]
    public void LocalisedTextReportsExtraAndMissingKeys()
    {
        string strFile = WriteFile("objects.txt", "A_ONE one\nEXTRA_KEY surplus\n");
        var boxes = Ui.WithModals(() => MT.InitialiseMessageStrings(new[] { "MISSING_KEY", "A_ONE" }, strFile));
        string strReport = Ui.MessageText(boxes.Single());
        Assert.Contains("in the file but not required\n\nEXTRA_KEY surplus\n", strReport);
        Assert.Contains("not in the file but are required:-\n\nMISSING_KEY\n", strReport);
        Assert.DoesNotContain("A_ONE", strReport);
        Assert.Equal("one", MT.LU("A_ONE"));
        // A required key missing from the file reads as this placeholder.
        Assert.Equal("Message Error", MT.LU("MISSING_KEY"));

        // A missing objects file throws and does not report.
        Assert.Throws<ArgumentException>(() => MT.InitialiseMessageStrings(new[] { "A_ONE" }, Path.Combine(Dir, "absent.txt")));
    }

    [Fact]
    public void LanguagesFallBackToTheObjectsFolderWhenNoLanguageFileExists()
    {
        // A language folder with no Language.txt is not offered. The plain "objects" folder is
        // used instead.
        Directory.CreateDirectory(Path.Combine(Dir, "objectsxx"));
        AppDataStore.SetLocation(RegLocation);
        ResetLanguageObjects();
        LanguageObjects.Init(Dir);
        Assert.Equal(Path.Combine(Dir, "objects", "objects.txt"), LanguageObjects.GetObjectLocation("objects.txt"));
        Assert.False(LanguageObjects.ShowLanguageMenu);
        Assert.Empty(Ui.WithModals(() => Assert.False(LanguageObjects.SetLanguage(LanguageObjects.Show.ShowIfProblem))));
    }

    [Fact]
    public void UnknownSensorsGetTheGenericPictogram()
    {
        string strDir = Pictograms.Dir;
        Assert.Equal(Pictograms.Generic, Pictograms.Colour(PictogramObjects.GetSensorImage(12345)));
        string strFile;
        Assert.Equal(Pictograms.Generic, Pictograms.Colour(PictogramObjects.GetSensorImage(12345, out strFile)));
        Assert.Equal(Path.Combine(strDir, "generic.png"), strFile);
        Assert.Equal(Pictograms.Generic, Pictograms.Colour(PictogramObjects.GetSensorImageFromName("Humidity")));
        // A missing file falls back to the generic pictogram, the same as an unknown id.
        Assert.Equal(Pictograms.Generic, Pictograms.Colour(PictogramObjects.GetSensorImage(Path.Combine(strDir, "absent.png"))));
    }

    [Fact]
    public void PictogramsReloadFromTheSetupFile()
    {
        // Loading the same setup file a second time must succeed and keep the mappings.
        Assert.True(PictogramObjects.LoadPictogramIcons(Path.Combine(Pictograms.Dir, "pictograms.txt")));
        Assert.Equal(Pictograms.Light, Pictograms.Colour(PictogramObjects.GetSensorImage(201)));
    }

    [Fact]
    public void SplashClosedRightAfterShowingFadesOut()
    {
        string strImage = Path.Combine(Dir, "splash.png");
        Pictograms.Save(strImage, Color.White);
        SplashScreen.ShowSplashScreen(strImage, null);
        SplashScreen form = SplashScreen.SplashForm;
        // Closed while still fading in. It must still end disposed.
        SplashScreen.CloseForm();
        Assert.NotNull(form);
        Assert.True(Ui.WaitFor(() => form.IsDisposed, d => d));
        Assert.Null(SplashScreen.SplashForm);
    }
}

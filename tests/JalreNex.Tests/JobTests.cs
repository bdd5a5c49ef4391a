using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using JalreNex;
using TestShared;
using Xunit;

/// <summary>One test per JalreNex job (PROJECT.md jobs 1-10).</summary>
[Collection("JalreNex statics")]
public class JobTests : JalreNexTestBase
{
    [Fact]
    public void LocalisedTextLoadsFromObjectsFileAndFromProgram()
    {
        // The file holds a comment line, a blank line, a tab separator and a run of spaces. A ';'
        // after the key stays part of the value.
        string strFile = WriteFile("objects.txt", "; comment\nA_ONE\tFirst text\n\nB_TWO   Second; kept\n");
        // The required keys come in a different order from the file. When both sets match, no
        // message box appears.
        var boxes = Ui.WithModals(() => MT.InitialiseMessageStrings(new[] { "B_TWO", "A_ONE" }, strFile));
        Assert.Empty(boxes);
        Assert.Equal("First text", MT.LU("A_ONE"));
        Assert.Equal("Second; kept", MT.LU("B_TWO"));

        // The array alternates key and value.
        MT.InitialiseMessageStringsFromProgram(new[] { "Z_KEY", "zed", "Y_KEY", "why" });
        Assert.Equal("why", MT.LU("Y_KEY"));
        Assert.Equal("zed", MT.LU("Z_KEY"));
    }

    [Fact]
    public void ConfigStringsKeepTheWholeValueAfterTheFirstEquals()
    {
        // Spaces around the value are trimmed and a line with no '=' is skipped. A later '=' stays
        // in the value.
        string strFile = WriteFile("config.txt", "JobServer= loghost, 8000 \nno equals here\nJobQuery=a=b\n");
        ApplicationConfigStrings.ReadInValues(strFile);
        Assert.Equal("loghost, 8000", ApplicationConfigStrings.Get("JobServer"));
        Assert.Equal("a=b", ApplicationConfigStrings.Get("JobQuery"));
    }

    [Fact]
    public void LanguageChoiceIsAskedStoredAndUsed()
    {
        // English is marked Default, so the dialog opens on it.
        WriteFile(Path.Combine("objectsen", "Language.txt"), "Language=English\nDefault=true\nLocale=1033\n");
        WriteFile(Path.Combine("objectsfr", "Language.txt"), "Language=Francais\nLocale=1036\n");
        AppDataStore.SetLocation(RegLocation);
        ResetLanguageObjects();
        LanguageObjects.Init(Dir);
        // The menu is offered because two language folders have a Language.txt.
        Assert.True(LanguageObjects.ShowLanguageMenu);
        Assert.Equal(Path.Combine(Dir, "objectsen", "objects.txt"), LanguageObjects.GetObjectLocation("objects.txt"));

        string[] astrShown = null;
        bool bChosen = false;
        // Nothing is stored yet, so ShowIfProblem shows the dialog. The handler picks Francais and
        // presses OK.
        Ui.WithModals(() => bChosen = LanguageObjects.SetLanguage(LanguageObjects.Show.ShowIfProblem), f =>
        {
            var dlg = (DialogAskLanguage)f;
            ListBox lb = dlg.Controls.OfType<ListBox>().Single();
            astrShown = lb.Items.Cast<string>().ToArray();
            Assert.Equal("English", astrShown[dlg.Current]);
            dlg.Current = Array.IndexOf(astrShown, "Francais");
            dlg.DialogResult = DialogResult.OK;
        });
        Assert.True(bChosen);
        // Sorted, so the test does not depend on the order the folders are listed in.
        Assert.Equal(new[] { "English", "Francais" }, astrShown.OrderBy(s => s));
        Assert.Equal("Francais", AppDataStore.Get("Language"));
        Assert.Equal(Path.Combine(Dir, "objectsfr", "a.txt"), LanguageObjects.GetObjectLocation("a.txt"));

        // Next start: the stored choice is used without asking.
        ResetLanguageObjects();
        LanguageObjects.Init(Dir);
        // The choice is stored now, so SetLanguage shows nothing and returns false.
        Assert.Empty(Ui.WithModals(() => Assert.False(LanguageObjects.SetLanguage(LanguageObjects.Show.ShowIfProblem))));
        Assert.Equal(Path.Combine(Dir, "objectsfr", "a.txt"), LanguageObjects.GetObjectLocation("a.txt"));
    }

    [Fact]
    public void SettingsAreStoredUnderTheLocation()
    {
        AppDataStore.SetLocation(RegLocation);
        Assert.Null(AppDataStore.Get("Interface"));
        AppDataStore.Set("Interface", "ExampleData");
        Assert.Equal("ExampleData", AppDataStore.Get("Interface"));

        // A stored DWORD reads back as its value.
        Microsoft.Win32.Registry.SetValue(RegLocation, "Channels", 4, Microsoft.Win32.RegistryValueKind.DWord);
        // A DWORD comes back as a uint, hence 4u.
        Assert.Equal(4u, AppDataStore.Get(RegLocation, "Channels"));
    }

    [Fact]
    public void PortableFileNamesTranslateBothWays()
    {
        string strDocs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        string strReal = Path.Combine(strDocs, "Logs", "run1.txt");
        // The Documents folder prefix becomes the strMyDocuments token.
        string strPortable = FileNamePortable.TranslateToPortableName(strReal);
        Assert.Equal(FileNamePortable.strMyDocuments + Path.DirectorySeparatorChar + Path.Combine("Logs", "run1.txt"), strPortable);
        Assert.Equal(strReal, FileNamePortable.TranslateToRealName(strPortable));

        string strData = Path.Combine(Dir, "data");
        Assert.Equal("[Data]" + Path.DirectorySeparatorChar + "a.txt", FileNamePortable.TranslateToPortableNameSupplied(Path.Combine(strData, "a.txt"), strData, "[Data]"));
        // The token matches regardless of case: "[data]" resolves with "[Data]".
        Assert.Equal(Path.Combine(strData, "a.txt"), FileNamePortable.TranslateToRealNameSupplied("[data]" + Path.DirectorySeparatorChar + "a.txt", "[Data]", strData));

        // A sibling folder that starts with the same name, and a path in no special folder, stay as they are.
        Assert.Equal(Path.Combine(strData + "2", "a.txt"), FileNamePortable.TranslateToPortableNameSupplied(Path.Combine(strData + "2", "a.txt"), strData, "[Data]"));
        Assert.Equal(Path.Combine(strData, "a.txt"), FileNamePortable.TranslateToPortableName(Path.Combine(strData, "a.txt")));
    }

    [Fact]
    public void PictogramsAreFoundByIdNameAndFile()
    {
        string strDir = Pictograms.Dir;
        // The setup file Pictograms writes maps 201 to light.png.
        Assert.Equal(Pictograms.Light, Pictograms.Colour(PictogramObjects.GetSensorImage(201)));
        string strFile;
        // 95 sits on the continuation line of the temp.png entry.
        Assert.Equal(Pictograms.Temp, Pictograms.Colour(PictogramObjects.GetSensorImage(95, out strFile)));
        Assert.Equal(Path.Combine(strDir, "temp.png"), strFile);
        Assert.Equal(Pictograms.Temp, Pictograms.Colour(PictogramObjects.GetSensorImageFromName("Temperature")));
        Assert.Equal(Pictograms.Light, Pictograms.Colour(PictogramObjects.GetSensorImage(Path.Combine(strDir, "light.png"))));

        string[] astrFiles;
        Assert.True(PictogramObjects.GetFileListing(out astrFiles));
        Assert.Equal(new[] { "generic.png", "light.png", "temp.png" }, astrFiles.Select(Path.GetFileName));

        Image thumb;
        // The 96x32 image is squeezed to exactly the size asked for, 16x8, not kept at 3:1.
        Assert.True(PictogramObjects.CreateThumbnail(PictogramObjects.GetSensorImage(201), 16, 8, out thumb));
        Assert.Equal(new Size(16, 8), thumb.Size);
    }

    [Fact]
    public void SplashScreenFadesInDrawsItsTextAndFadesOut()
    {
        string strImage = Path.Combine(Dir, "splash.png");
        // 100 high and 300 wide, which is the client size checked below.
        Pictograms.Save(strImage, Color.White, 100);
        SplashScreen.ShowSplashScreen(strImage, new[] { "Loading" });
        SplashScreen form = Ui.WaitFor(() => SplashScreen.SplashForm, f => f != null);
        Assert.NotNull(form);
        // Waits until the fade-in reaches full opacity.
        Assert.True(Ui.WaitFor(() => form.Opacity, o => o >= 1) >= 1);
        Assert.Equal(new Size(300, 100), (Size)form.Invoke(new Func<Size>(() => form.ClientSize)));

        // Paint the text lines into a bitmap on the splash thread.
        var text = (Bitmap)form.Invoke(new Func<Bitmap>(() =>
        {
            var bmp = new Bitmap(form.Width, form.Height);
            using (Graphics g = Graphics.FromImage(bmp))
                typeof(Control).GetMethod("OnPaint", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(form, new object[] { new PaintEventArgs(g, new Rectangle(Point.Empty, bmp.Size)) });
            return bmp;
        }));
        // A new Bitmap starts fully transparent, so any pixel with alpha above 128 was painted.
        Assert.True(Enumerable.Range(0, text.Width * text.Height).Any(i => text.GetPixel(i % text.Width, i / text.Width).A > 128), "no text drawn");

        // The owner is disposed before CloseForm runs.
        using (var owner = new Form())
            SplashScreen.SetOwner(owner);
        SplashScreen.CloseForm();
        // SplashForm is cleared at once. Disposal follows after the fade-out.
        Assert.Null(SplashScreen.SplashForm);
        Assert.True(Ui.WaitFor(() => form.IsDisposed, d => d));
    }

    [Fact]
    public void RightToLeftDialogsMirrorAndMark()
    {
        MT.InitialiseMessageStringsFromProgram(new[] { "T_TITLE", "Titre", "T_ITEM", "Choix" });
        RTLHelp.RTL = true;
        try
        {
            // RTL is set before the dialog is built, so the dialog takes it up on construction.
            var dlg = new MIRORIA_Dialog { Width = 300, Height = 200 };
            var panel = new Panel { Left = 0, Top = 0, Width = 200, Height = 100 };
            var button = new Button { Left = 10, Width = 50 };
            var combo = new ComboBox { Top = 120 };
            panel.Controls.Add(button);
            dlg.Controls.Add(panel);
            dlg.Controls.Add(combo);
            Assert.Equal(RightToLeft.Yes, dlg.RightToLeft);
            Assert.True(dlg.RightToLeftLayout);
            dlg.SetLanguageOverride(new[] { new MIRORIA_Dialog.MessageSetting(dlg, "T_TITLE"), new MIRORIA_Dialog.MessageSetting(combo, "T_ITEM") });
            Assert.Equal("Titre", dlg.Text);
            Assert.Equal("Choix", combo.Items[0]);
            dlg.Show();
            // Mirrored inside the 200-wide panel: 200 - 10 - 50 = 140.
            Assert.Equal(140, button.Left);
            dlg.Close();

            string str = "Volts (V)";
            RTLHelp.CheckStringForBrackets(ref str);
            // A right-to-left mark (U+200F) goes before the opening bracket.
            Assert.Equal("Volts \u200F(V)", str);

            DialogResult dr = DialogResult.None;
            var boxes = Ui.WithModals(() => dr = RTLHelp.RTLMessageBoxShow("Message", "Title", MessageBoxButtons.OKCancel), f => f.DialogResult = DialogResult.Cancel);
            Assert.Equal("Message", Ui.MessageText(boxes.Single()));
            Assert.Equal(DialogResult.Cancel, dr);
        }
        finally
        {
            // The RTL flag is static, so it is restored for the tests that follow.
            RTLHelp.RTL = false;
        }
    }

    [Fact]
    public void KeepAwakeHoldsTheSystemRequiredStateUntilStop()
    {
        const Win32.EXECUTION_STATE awake = Win32.EXECUTION_STATE.ES_CONTINUOUS | Win32.EXECUTION_STATE.ES_SYSTEM_REQUIRED;
        KeepAwake.Start();
        try
        {
            // A second Start while one is running throws.
            Assert.Throws<Exception>(() => KeepAwake.Start());
            // SetThreadExecutionState returns the previous state, so it shows the awake state is
            // still held.
            Assert.Equal(awake, Win32.SetThreadExecutionState(awake));
        }
        finally
        {
            KeepAwake.Stop();
        }
        // After Stop, the previous state is ES_CONTINUOUS alone.
        Assert.Equal(Win32.EXECUTION_STATE.ES_CONTINUOUS, Win32.SetThreadExecutionState(Win32.EXECUTION_STATE.ES_CONTINUOUS));
        // Start works again once stopped.
        KeepAwake.Start();
        KeepAwake.Stop();
    }

    [Fact]
    public void PerformanceTimersMeasureMillisecondsAndShowThem()
    {
        PerformanceStats.Clear();
        PerformanceStats.Start(1);
        Thread.Sleep(50);
        PerformanceStats.Stop(1);
        // The lower bound allows for timer resolution. The upper bound allows for a slow machine.
        Assert.InRange(PerformanceStats.GetValue(1), 45, 5000);

        // The first call marks the time and the second records the gap since it.
        PerformanceStats.RepeatTime(2);
        Thread.Sleep(30);
        PerformanceStats.RepeatTime(2);
        Assert.InRange(PerformanceStats.GetValue(2), 25, 5000);

        // Sets the base that RecordRelativeTime measures from.
        PerformanceStats.RecordBaseAndDif();
        Thread.Sleep(30);
        PerformanceStats.RecordRelativeTime(3);
        Assert.InRange(PerformanceStats.GetValue(3), 25, 5000);

        PerformanceStats.IncEventCount(6);
        string strShown = Ui.MessageText(Ui.WithModals(PerformanceStats.Show).Single());
        Assert.Contains(" 1 Min:", strShown);
        Assert.Contains(" 3 Min:", strShown);
        Assert.Contains("6     Events:1", strShown);
        // Timer 4 was never used, so it must not be listed.
        Assert.DoesNotContain(" 4 Min:", strShown);
    }
}

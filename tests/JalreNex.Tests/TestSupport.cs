using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using JalreNex;
using Microsoft.Win32;
using TestShared;
using Xunit;

// MT, AppDataStore, LanguageObjects, PictogramObjects, RTLHelp and the splash keep static state.
[CollectionDefinition("JalreNex statics", DisableParallelization = true)]
public class JalreNexStatics { }

/// <summary>A temporary folder and a settings location of its own for each test.</summary>
public abstract class JalreNexTestBase : IDisposable
{
    /// <summary>
    /// Each test has its own folder, removed in Dispose.
    /// </summary>
    protected readonly string Dir = Host.Temp("jnx-");
    readonly string m_strRegPath = Host.RegPath("JalreNexTests");
    protected string RegLocation => @"HKEY_CURRENT_USER\" + m_strRegPath;

    protected JalreNexTestBase() { Directory.CreateDirectory(Dir); }

    protected string WriteFile(string strName, string strText)
    {
        string strPath = Path.Combine(Dir, strName);
        // Names may include a subfolder, such as objectsen.
        Directory.CreateDirectory(Path.GetDirectoryName(strPath));
        File.WriteAllText(strPath, strText);
        return strPath;
    }

    /// <summary>LanguageObjects is meant to be initialised once per program; tests start it afresh.</summary>
    protected static void ResetLanguageObjects()
    {
        // Reflection on private statics, so these field names must match LanguageObjects exactly.
        Type t = typeof(LanguageObjects);
        BindingFlags bf = BindingFlags.NonPublic | BindingFlags.Static;
        ((System.Collections.ArrayList)t.GetField("m_alOptions", bf).GetValue(null)).Clear();
        // -1 means no language is chosen.
        t.GetField("m_nCurrent", bf).SetValue(null, -1);
        t.GetField("m_nDefault", bf).SetValue(null, 0);
        t.GetField("m_bRememberNotSet", bf).SetValue(null, false);
    }

    public void Dispose()
    {
        Registry.CurrentUser.DeleteSubKeyTree(m_strRegPath, false);
        // A file still held open makes the delete fail. The folder is then left behind.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

/// <summary>One pictogram set per process, loaded on first use.</summary>
static class Pictograms
{
    /// <summary>
    /// Pure colours, so the one pixel Colour reads tells which file was loaded.
    /// </summary>
    public static readonly Color Generic = Color.FromArgb(255, 128, 128, 128), Light = Color.FromArgb(255, 255, 255, 0), Temp = Color.FromArgb(255, 255, 0, 0);
    static readonly Lazy<string> s_dir = new Lazy<string>(() =>
    {
        string strDir = Host.Temp("jnx-pictograms-");
        Directory.CreateDirectory(strDir);
        Save(Path.Combine(strDir, "generic.png"), Generic);
        Save(Path.Combine(strDir, "light.png"), Light);
        Save(Path.Combine(strDir, "temp.png"), Temp);
        string strSetup = Path.Combine(strDir, "pictograms.txt");
        // Each entry is {file,ids}, and the id list may carry on to the next line. generic.png has
        // no id.
        File.WriteAllText(strSetup, "; pictograms\n{generic.png,}\n{light.png,201}\n{temp.png,94,\n95}\n");
        // The images folder is set before the load.
        PictogramObjects.MiroriaImagesDirectory = strDir;
        Assert.True(PictogramObjects.LoadPictogramIcons(strSetup));
        return strDir;
    });

    public static string Dir => s_dir.Value;

    public static void Save(string strPath, Color c, int nSize = 32)
    {
        // Always three times as wide as it is high.
        using (var bmp = new Bitmap(nSize * 3, nSize))
        {
            using (Graphics g = Graphics.FromImage(bmp))
                g.Clear(c);
            bmp.Save(strPath, ImageFormat.Png);
        }
    }

    /// <summary>
    /// Pixel (2,2) falls inside any size Save makes.
    /// </summary>
    public static Color Colour(Image img) => ((Bitmap)img).GetPixel(2, 2);
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using JalreNex;
using Microsoft.Win32;
using Xunit;

// MT, AppDataStore and the stand-in's settings are process-wide.
[CollectionDefinition("CalroVan statics", DisableParallelization = true)]
public class CalroVanStatics { }

/// <summary>
/// The shipped text file loaded once, serial ports COM1 and COM3 (with a friendly name) in the
/// Windows stand-in's settings, and a settings location of its own for each test.
/// </summary>
public abstract class CalroVanTestBase : IDisposable
{
    static readonly Lazy<bool> s_init = new Lazy<bool>(() =>
    {
        string strObjects = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "objects", "objects.txt");
        string[] astrIds = File.ReadAllLines(strObjects).Select(s => s.Trim()).Where(s => s.Length > 0 && s[0] != ';').Select(s => s.Split(' ')[0]).ToArray();
        // Any problem with the file shows a message box; none may appear.
        Assert.Empty(Ui.WithModals(() => MT.InitialiseMessageStrings(astrIds, strObjects)));
        string strConf = Path.Combine(Path.GetTempPath(), "calrovan-tests-" + Guid.NewGuid().ToString("N") + ".conf");
        File.WriteAllText(strConf, "COM3=127.0.0.1:1\nCOM3.name=USB Serial Port (COM3)\nCOM1=127.0.0.1:1\n");
        Environment.SetEnvironmentVariable("WIN32STUB_CONF", strConf);
        return true;
    });

    readonly string m_strRegPath = @"Software\CalroVanTests\" + Guid.NewGuid().ToString("N");

    protected CalroVanTestBase()
    {
        Assert.True(s_init.Value);
        AppDataStore.SetLocation(@"HKEY_CURRENT_USER\" + m_strRegPath);
    }

    public void Dispose()
    {
        Registry.CurrentUser.DeleteSubKeyTree(m_strRegPath, false);
    }
}

static class Ui
{
    /// <summary>
    /// Runs show (which opens modal forms on this thread) while a timer hands each modal form to
    /// handle (default: OK). Forms still open after about 10 s are closed, so no test can hang.
    /// </summary>
    public static List<Form> WithModals(Action show, Action<Form> handle = null)
    {
        var seen = new List<Form>();
        int nTicks = 0;
        using (var timer = new Timer { Interval = 100 })
        {
            timer.Tick += (s, e) =>
            {
                nTicks++;
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToArray())
                {
                    if (nTicks > 100)
                        f.Close();
                    else if (!seen.Contains(f))
                    {
                        seen.Add(f);
                        (handle ?? (x => x.DialogResult = DialogResult.OK))(f);
                    }
                }
            };
            timer.Start();
            show();
        }
        return seen;
    }

    public static IEnumerable<T> Find<T>(Control c) where T : Control =>
        c.Controls.Cast<Control>().SelectMany(x => (x is T t ? new[] { t } : new T[0]).Concat(Find<T>(x)));
}

using System;
using System.IO;
using JalreNex;
using Microsoft.Win32;
using TestShared;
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
        string[] astrIds = Host.ObjectIds();
        // Any problem with the file shows a message box; none may appear.
        Assert.Empty(Ui.WithModals(() => MT.InitialiseMessageStrings(astrIds, Host.Objects)));
        string strConf = Host.Temp("calrovan-tests-", ".conf");
        File.WriteAllText(strConf, "COM3=127.0.0.1:1\nCOM3.name=USB Serial Port (COM3)\nCOM1=127.0.0.1:1\n");
        Environment.SetEnvironmentVariable("WIN32STUB_CONF", strConf);
        return true;
    });

    readonly string m_strRegPath = Host.RegPath("CalroVanTests");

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

using System;
using System.Threading;

using JalreNex;

namespace JalreNexExample
{
    /// <summary>
    /// The host's part: settings location, languages and localised text from the objects folder
    /// next to the program, a splash screen with one line, then one localised string.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            string strApp = AppDomain.CurrentDomain.BaseDirectory;

            AppDataStore.SetLocation("HKEY_CURRENT_USER\\Software\\JalreNexExample");
            LanguageObjects.Init(strApp);
            MT.InitialiseMessageStrings(new string[] { "EX_SPLASH", "EX_HELLO" }, LanguageObjects.GetObjectLocation("objects.txt"));

            SplashScreen.ShowSplashScreen(LanguageObjects.GetObjectLocation("splash.png"), new string[] { MT.LU("EX_SPLASH") });
            Thread.Sleep(3000);
            SplashScreen.CloseForm();
            Thread.Sleep(1500);     // let it fade out

            Console.WriteLine(MT.LU("EX_HELLO"));
        }
    }
}

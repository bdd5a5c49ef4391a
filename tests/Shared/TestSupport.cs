using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

// Support code every test project compiles in (tests/Directory.Build.props).
namespace TestShared
{
	static class Ui
	{
		/// <summary>
		/// Runs show (which opens modal forms on this thread) while a timer hands each modal form to
		/// handle (default: OK). Forms still open after about 10 s are closed, so no test can hang.
		/// </summary>
		public static List<Form> WithModals(Action show, Action<Form> handle = null) =>
			WithForms(show, handle ?? (x => x.DialogResult = DialogResult.OK), f => f.Modal);

		/// <summary>As WithModals, for every visible form (or those which picks). Returns the forms seen.</summary>
		public static List<Form> WithForms(Action show, Action<Form> handle, Func<Form, bool> which = null)
		{
			var seen = new List<Form>();
			int nTicks = 0;
			using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
			{
				timer.Tick += (s, e) =>
				{
					nTicks++;
					foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Visible && (which == null || which(f))).ToArray())
					{
						if (nTicks > 100)
							f.Close();
						else if (!seen.Contains(f))
						{
							seen.Add(f);
							handle(f);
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

		public static T Find<T>(Control c, string strName) where T : Control =>
			(T)c.Controls.Find(strName, true).Single();

		/// <summary>The message of a Mono message box.</summary>
		public static string MessageText(Form box) =>
			(string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);

		/// <summary>Polls until done or about 10 s have passed.</summary>
		public static bool WaitFor(Func<bool> done) => WaitFor(done, b => b);

		public static T WaitFor<T>(Func<T> get, Func<T, bool> done)
		{
			DateTime end = DateTime.Now.AddSeconds(10);
			T value = get();
			while (!done(value) && DateTime.Now < end)
			{
				Thread.Sleep(20);
				value = get();
			}
			return value;
		}
	}

	/// <summary>The test program's folder, the shipped text file, stand-ins, temporary names.</summary>
	static class Host
	{
		public static readonly string App = AppDomain.CurrentDomain.BaseDirectory;
		public static readonly string Objects = Path.Combine(App, "objects", "objects.txt");

		/// <summary>The message ids the shipped text file names, as a program hands them to MT.</summary>
		public static string[] ObjectIds() =>
			File.ReadAllLines(Objects).Select(s => s.Trim()).Where(s => s.Length > 0 && s[0] != ';').Select(s => s.Split(' ')[0]).ToArray();

		/// <summary>A unique name in the temporary folder.</summary>
		public static string Temp(string strPrefix, string strExt = "") =>
			Path.Combine(Path.GetTempPath(), strPrefix + Guid.NewGuid().ToString("N") + strExt);

		/// <summary>A unique settings key under HKEY_CURRENT_USER\Software\strSuite.</summary>
		public static string RegPath(string strSuite) => @"Software\" + strSuite + @"\" + Guid.NewGuid().ToString("N");

		/// <summary>Starts stubs/strScript with python3 and returns the lines it prints when listening.</summary>
		public static string[] Start(string strScript, string strArgs, out Process p, int nLines = 1)
		{
			string strDir = App;
			while (!File.Exists(Path.Combine(strDir, "stubs", strScript)))
				strDir = Path.GetDirectoryName(strDir.TrimEnd(Path.DirectorySeparatorChar));
			var proc = p = Process.Start(new ProcessStartInfo("python3", "-u \"" + Path.Combine(strDir, "stubs", strScript) + "\" " + strArgs)
				{ UseShellExecute = false, RedirectStandardOutput = true });
			return Enumerable.Range(0, nLines).Select(i => proc.StandardOutput.ReadLine()).ToArray();
		}

		public static void Stop(Process p)
		{
			try { p.Kill(); } catch (InvalidOperationException) { }
			p.Dispose();
		}
	}
}

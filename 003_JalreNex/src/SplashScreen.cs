using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;

namespace JalreNex
{
  /// <summary>
  /// Only one splash exists at a time. It runs its own message loop on a separate STA thread, so
  /// other threads reach it only through the statics and Invoke.
  /// </summary>
  public class SplashScreen : System.Windows.Forms.Form
  {
    // In millisec
    const int TIMER_INTERVAL= 50; 
    
    // Increment for screen fade-in
    // You can adjust this to make the fade fast or slow
    double m_dblOpacityIncrement=.05;  
 
    // decement for screen fade-out
    // slightly greater than the increment causes the window
    // to dissappear a little more quickly than it appears
    double m_dblOpacityDecrement=.08;  

    private static SplashScreen ms_frmSplash = null;
    private static Thread ms_oThread = null;
    private static Image ms_iBackground= null;
    private static ManualResetEvent ms_evShown=new ManualResetEvent(false);
    private static string[] m_astrText=null;
    private int m_iActualTicks=0;  

    /// <summary>
    /// ms_iBackground must already be loaded, since BackgroundImage.Size is read; ShowSplashScreen
    /// loads it before starting the thread.
    /// </summary>
    public SplashScreen()
    {
      // Reqd for Win Forms
      InitializeComponent();
      // Use whatever image we received as the background
      this.BackgroundImage=ms_iBackground;
      // Start off completely transparent
      this.Opacity=0;   
      // Set up the timer
      timer1.Interval=TIMER_INTERVAL;
      // At 0.05 per 50 ms tick, fade-in takes about 20 ticks, roughly one second. At 0.08 per
      // tick, fade-out takes about 13 ticks. Form.Opacity clamps to 0..1.
      timer1.Start();
      // Go to the right size for the image, and keep it when the form loads
      this.AutoScaleMode=AutoScaleMode.None;
      this.ClientSize=this.BackgroundImage.Size;   
    }
 
    static SplashScreen()
    {
    }
    
    protected override void Dispose(bool disposing)
    {
      if(disposing)
      {
        if (components != null)
        {
          components.Dispose();
        }
        // The picture was loaded for this splash alone; disposing it also frees its file.
        if (BackgroundImage != null)
          BackgroundImage.Dispose();
      }
      base.Dispose(disposing);
    }

    private System.Windows.Forms.Timer timer1;
    private System.ComponentModel.IContainer components;

    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      this.timer1 = new System.Windows.Forms.Timer(this.components);
      this.SuspendLayout();
      // 
      // timer1
      // 
      this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
      // 
      // SplashScreen
      // 
      this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
      this.BackColor = System.Drawing.Color.LightGray;
      this.ClientSize = new System.Drawing.Size(421, 221);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
      this.Name = "SplashScreen";
      this.ShowInTaskbar = false;
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Text = "SplashScreen";
      this.TopMost = true;
      this.Paint += new System.Windows.Forms.PaintEventHandler(this.SplashScreen_Paint);
      this.DoubleClick += new System.EventHandler(this.SplashScreen_DoubleClick);
      this.ResumeLayout(false);

    }

    #region Static methods
 
    /// <summary>
    /// A second call while a splash is showing is ignored. An unreadable image file shows nothing
    /// and raises no error. Returns once the splash window exists.
    /// </summary>
    public static void ShowSplashScreen(string strFileName,string[] astrText)
    {
      // If it's already up, don't do anything
      if (ms_frmSplash != null)
        return;
      m_astrText=astrText;
      try
      {
        // load whatever bitmap is passed in
        ms_iBackground = Image.FromFile(strFileName);
      }
      catch
      {
        // invalid image file can end up here
        return;
      }
      // A background thread does not keep the process alive if the main program exits first.
      ms_oThread = new Thread(new ThreadStart(SplashScreen.ShowForm));
      // Run the thread in the background.
      // Not really important in this case, but generally a good idea
      ms_oThread.IsBackground = true;
      // We have to set its ApartmentState to STA to be able to show a Win Form
      // MTA is set by default, so if we don't change it, the dialog will not show
      ms_oThread.SetApartmentState(ApartmentState.STA);   
      // Start the thread, and wait for its window so that CloseForm, SetOwner and a second
      // call find it
      ms_evShown.Reset();
      ms_oThread.Start();
      ms_evShown.WaitOne();
    }

    public static SplashScreen SplashForm
    {
      get
      {
        return ms_frmSplash;
      }
    }

    /// <summary>
    /// ms_frmSplash is set on the splash thread; ShowSplashScreen waits until its window is loaded.
    /// </summary>
    private static void ShowForm()
    {
      // Thread procedure
      ms_frmSplash = new SplashScreen();
      ms_frmSplash.Load += delegate { ms_evShown.Set(); };
      // Run the form
      // Note that the splash screen is tied to the thread - not the parent form
      // This is again not necessary, but a good idea
      Application.Run(ms_frmSplash);
    }

    /// <summary>
    /// This does not close the window: a negative increment makes the splash thread's timer fade it
    /// out and then close it. The statics clear at once, so a new splash can start while the old
    /// one fades.
    /// </summary>
    public static void CloseForm()
    {
      // Close the window, if used from a differnet thread
      if (ms_frmSplash != null && ms_frmSplash.IsDisposed == false)
      {
        // Make it start going away
        ms_frmSplash.m_dblOpacityIncrement=-ms_frmSplash.m_dblOpacityDecrement;
      }
      ms_oThread = null;  
      ms_frmSplash = null;  
    }

    public static void SetOwner(Form form)
    {
      // This doesn't work as owner, but just makes it stay unselected
      SplashScreen frmSplash = ms_frmSplash;   // CloseForm may clear the field meanwhile
      if (frmSplash == null)
        return;
      SplashScreen.SetOwnerDelegate d=new SplashScreen.SetOwnerDelegate(frmSplash.SetOwnerAsync);
      // Invoke runs on the splash thread and blocks the caller until it returns.
      frmSplash.Invoke(d,new object[] {form});
    }

    public void SetOwnerAsync(Form form)
    {
      this.BringToFront();
    }

    #endregion Static methods

    private delegate void SetOwnerDelegate(Form Form);

    private void timer1_Tick(object sender, System.EventArgs e)
    {
      // The sign of the increment chooses fading in or out.
      if (m_dblOpacityIncrement>0)  // Fading in
      {
        m_iActualTicks++;
        // fade in
        if (this.Opacity <1)
        {
          this.Opacity+= m_dblOpacityIncrement;
        }
      }
      else
      {
        // Fading out - whether by Timer or Thread
        if (this.Opacity >0)
        {
          this.Opacity +=m_dblOpacityIncrement;
        }
        else
        {
          // Finished - close down
          this.timer1.Stop();
          // Closing the form ends Application.Run, which ends the splash thread.
          this.Close();
        }

      }
    }

    private void SplashScreen_DoubleClick(object sender, System.EventArgs e)
    {
      SplashScreen.CloseForm();
    }

    private void SplashScreen_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
    {
      if (m_astrText==null)
        return;
      if (m_astrText.Length==0)
        return;
      Graphics g=e.Graphics;
      SizeF sf=g.MeasureString("X",this.Font);
      // start at the bottom of the image i-1 down to the top i=0
      for (int i=0;i<m_astrText.Length;i++)
        g.DrawString(m_astrText[i],this.Font,Brushes.Black,sf.Width,this.Height-sf.Height*(m_astrText.Length-i+1)*2);
    }
  }
}

using System;
using System.Windows.Forms;

namespace JalreNex
{
  // WARNING WARNING WARNING WARNING WARNING WARNING WARNING WARNING WARNING
  // WARNING WARNING WARNING WARNING WARNING WARNING WARNING WARNING WARNING
  // WARNING WARNING WARNING WARNING WARNING WARNING WARNING WARNING WARNING
  // WARNING WARNING WARNING WARNING WARNING WARNING WARNING WARNING WARNING
  // ALWAYS call KeepAwake.Stop when the thread that called KeepAwake.Start is exiting

  public static class KeepAwake
  {
    static bool m_bInUse=false;

    /// <summary>
    /// Start keeping the machine awake
    /// </summary>
    static public void Start()
    {
      // Start may not nest: a second Start before Stop throws, so every Start needs exactly one
      // matching Stop.
      if (m_bInUse)
        throw new Exception("Program error. Trying to start KeepAwake when it's already started.");
      m_bInUse=true;
      // ES_CONTINUOUS keeps this request in force until the next SetThreadExecutionState call from
      // the same thread replaces it.
      Win32.SetThreadExecutionState(
                  Win32.EXECUTION_STATE.ES_CONTINUOUS | 
                  Win32.EXECUTION_STATE.ES_SYSTEM_REQUIRED);
    }

    /// <summary>
    /// Allow the system to go to sleep
    /// </summary>
    static public void Stop()
    {
      // ES_CONTINUOUS alone clears the system-required flag; this is harmless when Start was never
      // called.
      Win32.SetThreadExecutionState(Win32.EXECUTION_STATE.ES_CONTINUOUS);
      m_bInUse=false;
    }
  }
}

using System.Runtime.InteropServices;

namespace torneTec.Visualization.Layouter
{
  /// <summary>
  /// Message handling to simulate messages from within a instrument window, unfortunately only for STA Windows.
  /// </summary>
  [Guid("2A417C44-FBFA-4b05-AC2F-6E73EB29DE94")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
  public interface IMessageProcessingEx : IMessageProcessing
  {
    /// <summary>
    /// Call of the WindowProc method of the USER_PROCESSING interface
    /// </summary>
    /// <param name="HWnd"></param>
    /// <param name="uiMessage"></param>
    /// <param name="WParam"></param>
    /// <param name="LParam"></param>
    void OnWindowMessage(System.IntPtr HWnd, int uiMessage, System.IntPtr WParam, System.IntPtr LParam);

    /// <summary>
    /// External call of the PreFilterMessage method
    /// </summary>
    /// <param name="HWnd"></param>
    /// <param name="uiMessage"></param>
    /// <param name="WParam"></param>
    /// <param name="LParam"></param>
    /// <param name="terminate"></param>
    void PreFilterMessage(System.IntPtr HWnd, int uiMessage, System.IntPtr WParam, System.IntPtr LParam, [MarshalAs(UnmanagedType.Bool)] ref bool terminate);
  }
}

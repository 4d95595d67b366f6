 using System.Runtime.InteropServices;

namespace torneTec.Visualization.Layouter
{
  /// <summary>
  /// Interface to get an igCore from the instrument container for the dock handler
  /// </summary>
  [Guid("4A845B27-22CB-4e75-B7EB-6DB8CD66661E")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
  public interface IChildSelectionSupport
  {

    /// <summary>
    /// GetChildToSelect( x, y ) gets the first instrument on that x/y coordinate.
    /// </summary>
    /// <param name="x"></param>
    /// <param name="y"></param>
    /// <returns></returns>
    IInstrumentCore GetChildToSelect(int x, int y);

  }
}

using System.Runtime.InteropServices;

namespace torneTec.Visualization.Layouter
{
  /// <summary>
  /// Provides several factorys to instrument specific automation implementations
  /// </summary>
  [Guid("A039ECCD-F65F-368D-BB6A-F86E40A649A7")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
  public interface ITopElemFactory :IClientComponent
  {

    /// <summary>
    /// Creates an IResizeBorder Interface
    /// </summary>
    IResizeBorder CreateResizeBorder();

    /// <summary>
    /// Creates an IRuberband Interface
    /// </summary>
    IRubberband CreateRubberband();

    /// <summary>
    /// Creates an IDragImage Interface
    /// </summary>
    IDragImage CreateDragImage();

    /// <summary>
    /// Creates an IResizeImage Interface
    /// </summary>
    IResizeImage CreateResizeImage();
  }
}

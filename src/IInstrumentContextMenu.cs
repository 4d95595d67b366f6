using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;

namespace torneTec.Visualization.Layouter
{
  /// <summary>
  /// Extended interface for the context menu handling
  /// </summary>
  [Guid("52421F82-99CC-4cf9-8095-791CA73B8A5B")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
  public interface IInstrumentContextMenu
  {
    /// <summary>
    /// Returns the context menu after a right mouse button click event
    /// </summary>
    ContextMenuStrip GetContextMenu(Point point);

    /// <summary>
    /// Returns a refreshed context menu after a drag and drop operation
    /// </summary>
    ContextMenuStrip GetContextMenuDragDrop(Point point, DragEventArgs dragEventArgs);
  }
}

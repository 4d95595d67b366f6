using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace torneTec.Visualization.Layouter
{
  /// <summary>
  /// Extended interface for the drag and drop support in the container
  /// </summary>
  [Guid("A6F28264-FB1B-41ba-984C-4515698F9D9F")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
  public interface IDropTargetEx
  {
    /// <summary>
    /// Called from the container, if a dragged object is dropped
    /// </summary>
    /// <param name="data">Contains data about this drag-and-drop operation,
    /// </param>
    /// <param name="allowedEffect">Gets the DragDropEffects values that are
    /// supported by the source of the drag-and-drop operation.
    ///</param>
    /// <param name="effect">Gets or sets the target drop effect in a drag-and-drop operation.</param>
    void OnDragDrop(IDataObject data, DragDropEffects allowedEffect, ref DragDropEffects effect);
  }
}

using System.Runtime.InteropServices;

namespace torneTec.Visualization.Layouter
{

  /// <summary>
  /// Interface to handle the window styles of the container window
  /// </summary>
  [Guid("ECD79458-DD8B-3E9F-838B-B87BD14CE542")]
  public interface IContainerWindowStyle
  {
    /// <summary>
    /// Gets or sets the transparent style for the ContainerWindow
    /// </summary>
    bool WndWndless { get; set; }

    /// <summary>
    /// Gets or sets a the transparency of the host instrument
    /// </summary>
    int Transparency { get; set; }

  }
}

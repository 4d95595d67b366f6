using Keyboard = torneTec.Common.Keyboard;
using System.Runtime.InteropServices;

namespace torneTec.Visualization.Layouter 
{
  /// <summary>
  /// The keyboard interface handles the keyboard messages of the instr-container and its childs
  /// </summary>
  [Guid("E05BDF12-0F16-4d8f-B7A9-2C1761BA4A7E")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
  public interface IKeyboardManagement : IClientComponent 
  {
    /// <summary>
    /// Gets the KeyboardManager of the connection
    /// </summary>
    Keyboard.IKeyboardManager KeyboardManager { get; }

    /// <summary>
    /// Gets the LowestContext of the connection
    /// </summary>
    Keyboard.IKeyboardContext LowestContext { get; }
  }
}

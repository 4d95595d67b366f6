namespace torneTec.Common.Keyboard
{
  /// <summary>
  /// Manages the keyboard contexts of a connection
  /// </summary>
  public interface IKeyboardManager
  {
  }
}

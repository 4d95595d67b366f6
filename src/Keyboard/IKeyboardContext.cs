namespace torneTec.Common.Keyboard
{
  /// <summary>
  /// Keyboard context that receives the keyboard messages
  /// </summary>
  public interface IKeyboardContext
  {
  }
}

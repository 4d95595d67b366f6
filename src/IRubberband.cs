namespace torneTec.Visualization.Layouter
{
  /// <summary>
  /// Rubberband drawn while instruments are selected with the mouse
  /// </summary>
  public interface IRubberband
  {
  }
}

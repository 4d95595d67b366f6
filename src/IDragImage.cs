namespace torneTec.Visualization.Layouter
{
  /// <summary>
  /// Image shown while an instrument is dragged
  /// </summary>
  public interface IDragImage
  {
  }
}

namespace torneTec.Visualization.Layouter
{
  /// <summary>
  /// Image shown while an instrument is resized
  /// </summary>
  public interface IResizeImage
  {
  }
}

namespace torneTec.Visualization.Layouter
{
  /// <summary>
  /// Resize border drawn around a selected instrument
  /// </summary>
  public interface IResizeBorder
  {
  }
}

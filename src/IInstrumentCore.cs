namespace torneTec.Visualization.Layouter
{
  /// <summary>
  /// Interface of an instrument, as the container hands it out
  /// </summary>
  public interface IInstrumentCore
  {
  }
}

namespace torneTec.Visualization.Layouter
{
  /// <summary>
  /// Base interface of the components that a client of the container implements
  /// </summary>
  public interface IClientComponent
  {
  }
}

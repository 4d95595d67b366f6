namespace torneTec.Visualization.Layouter
{
  /// <summary>
  /// Message handling of an instrument window
  /// </summary>
  public interface IMessageProcessing
  {
  }
}

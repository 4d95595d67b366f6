namespace torneTec.Runtime.InstrumentManagement
{
  /// <summary>
  /// Attributes shared by all instruments of one type
  /// </summary>
  public interface IInstrumentAttributes
  {
  }
}

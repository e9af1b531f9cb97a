namespace Aldetix.SecurityTokenManager.Exceptions {
  /// <summary>
  /// 
  /// The STMCode class is a representation of the SubCode element of SOAP fault.
  /// </summary>
  public class STMCode {
    /// <summary>
    /// 
    /// Namespace of the STM code.
    /// </summary>
    public string Namespace { get; private set; }
    /// <summary>
    /// 
    /// Value of the STM code.
    /// </summary>
    public string Value { get; private set; }
    /// <summary>
    /// Only this library creates codes, so callers never build one; a null name or namespace passes
    /// straight through unchanged.
    /// </summary>
    internal STMCode(string value, string theNamespace) {
      Value = value;
      Namespace = theNamespace;
    }
  }
}

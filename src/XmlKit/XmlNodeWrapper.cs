using System.Xml;

namespace TELTATRO.XmlKit
{
  /// <summary>
  /// Reads values from XML nodes.
  /// </summary>
  public static class XmlNodeWrapper
  {
    /// <summary>
    /// The value of the named attribute, or null when the node lacks it.
    /// </summary>
    public static string GetAttributeString(XmlNode node, string name)
    {
      var attribute = node?.Attributes?[name];
      return attribute?.Value;
    }
  }
}

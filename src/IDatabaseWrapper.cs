using System.Xml;

namespace TELTATRO.SqlKit
{
  /// <summary>
  /// The data operations of a database wrapper, which subclasses implement.
  /// </summary>
  public interface IDatabaseWrapper
  {
    XmlDocument Download(int firstId, int lastId);

    int Empty();

    XmlDocument Search(string filter);

    int Upload(XmlDocument doc);
  }
}

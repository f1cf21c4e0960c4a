using System.Data;
using System.Xml;

namespace TELTATRO.XmlKit
{
  /// <summary>
  /// Builds XML documents from data tables, as a DataSet writes them.
  /// </summary>
  public static class XmlDocumentWrapper
  {
    /// <summary>
    /// A document under the DataSet's default root name, an element per row.
    /// </summary>
    public static XmlDocument LoadFromTable(DataTable table)
    {
      return LoadFromTable(table, new DataSet().DataSetName);
    }

    /// <summary>
    /// A document with root documentName, an element per row named by the table, and a child
    /// per column that is not null.
    /// </summary>
    public static XmlDocument LoadFromTable(DataTable table, string documentName)
    {
      var dataSet = new DataSet(documentName);
      dataSet.Tables.Add(table.Copy());
      var doc = new XmlDocument();
      doc.LoadXml(dataSet.GetXml());
      return doc;
    }

    /// <summary>
    /// A document whose root is the first row's element; without rows it has no root.
    /// </summary>
    public static XmlDocument LoadSingleFromTable(DataTable table)
    {
      var doc = new XmlDocument();
      var row = LoadFromTable(table).DocumentElement.FirstChild;
      if (row != null)
        doc.AppendChild(doc.ImportNode(row, true));
      return doc;
    }
  }
}

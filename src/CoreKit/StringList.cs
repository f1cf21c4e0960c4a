using System;
using System.Collections;
using System.Collections.Generic;

namespace TELTATRO.CoreKit
{
  /// <summary>
  /// A list of strings.
  /// </summary>
  public class StringList : IList<string>
  {
    List<string> mList = new List<string>();

    public StringList()
    {
    }

    /// <summary>
    /// Splits text on the separator; when unique is true a part already in the list is not added again.
    /// </summary>
    public StringList(string text, char separator, bool unique)
    {
      foreach (var part in text.Split(separator))
      {
        if (unique)
          AddUnique(part);
        else
          Add(part);
      }
    }

    /// <summary>
    /// The list behind this one.
    /// </summary>
    public List<string> List { get { return mList; } }

    /// <summary>
    /// Adds the string only when the list does not hold it yet.
    /// </summary>
    public void AddUnique(string item)
    {
      if (!mList.Contains(item))
        mList.Add(item);
    }

    public void Sort()
    {
      mList.Sort();
    }

    public bool TrueForAll(Predicate<string> match)
    {
      return mList.TrueForAll(match);
    }

    public string this[int index] { get { return mList[index]; } set { mList[index] = value; } }
    public int Count { get { return mList.Count; } }
    public bool IsReadOnly { get { return false; } }
    public void Add(string item) { mList.Add(item); }
    public void Clear() { mList.Clear(); }
    public bool Contains(string item) { return mList.Contains(item); }
    public void CopyTo(string[] array, int arrayIndex) { mList.CopyTo(array, arrayIndex); }
    public IEnumerator<string> GetEnumerator() { return mList.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return mList.GetEnumerator(); }
    public int IndexOf(string item) { return mList.IndexOf(item); }
    public void Insert(int index, string item) { mList.Insert(index, item); }
    public bool Remove(string item) { return mList.Remove(item); }
    public void RemoveAt(int index) { mList.RemoveAt(index); }
  }
}

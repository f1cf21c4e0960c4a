using System;

namespace TELTATRO.CoreKit
{
  /// <summary>
  /// Holds what a controller records while it works, such as the last exception caught.
  /// </summary>
  public class ExecContext
  {
    Exception mLastException;

    /// <summary>
    /// The last exception that a Try method caught.
    /// </summary>
    public Exception LastException { get { return mLastException; } set { mLastException = value; } }
  }
}

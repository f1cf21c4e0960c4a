namespace TELTATRO.CoreKit
{
  /// <summary>
  /// Base of the kit's working classes; carries the context that callers set to collect errors.
  /// </summary>
  public class Controller
  {
    ExecContext mExecContext;

    /// <summary>
    /// The context set by the caller; null until set.
    /// </summary>
    public ExecContext ExecContext { get { return mExecContext; } set { mExecContext = value; } }
  }
}

namespace TELTATRO.CoreKit
{
  /// <summary>
  /// The location of a file or folder.
  /// </summary>
  public interface IUrl
  {
    /// <summary>
    /// True when the location is a file on this machine's file system.
    /// </summary>
    bool IsLocalFile { get; }

    /// <summary>
    /// The file name without folder and extension.
    /// </summary>
    string NameWithoutExtension { get; }

    string ToFileSystemPath();

    /// <summary>
    /// The folder that holds this file.
    /// </summary>
    IUrl ToFolder();

    /// <summary>
    /// A file inside this folder.
    /// </summary>
    IUrl AddFile(string name);

    /// <summary>
    /// A file inside this folder, named name.extension.
    /// </summary>
    IUrl AddFile(string name, string extension);

    /// <summary>
    /// True when the extension, without its dot, is one of those given, in any case.
    /// </summary>
    bool HasExtensionIn(params string[] extensions);

    bool DoesDirectoryExist();
  }
}

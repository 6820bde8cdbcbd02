using System;

namespace Meltavex.Common.Interfaces
{
  /// <summary>
  /// Specifies a set of criteria used to identify a particular product.  This ensures
  /// that the product that is identified by an installation manifest will be matched
  /// properly to the installed product.
  /// </summary>
  [Serializable]
  public class VersionQualifier
  {
    /// <summary>
    /// The version value specified as a string
    /// </summary>
    public string VersionString;

    /// <summary>
    /// Options to use with the version to identify the product.
    /// </summary>
    public VersionOptions Options;

    /// <summary>
    /// Options to be used when determining if a given version string matches
    /// the criteria that have been specified by the object.
    /// </summary>
    public enum VersionOptions
    {
      /// <summary>
      /// Specifies that the version must match exactly.
      /// </summary>
      ExactMatch,
      /// <summary>
      /// Specifies that the version can be anything greater than or equal to
      /// the version string.
      /// </summary>
      MinimumVersion
    }

    /// <summary>
    /// The default constructor.
    /// </summary>
    public VersionQualifier() { }

    /// <summary>
    /// Initializes a new instance of the <see cref="VersionQualifier"/> class.
    /// </summary>
    /// <param name="version">The version.</param>
    public VersionQualifier(string version) : this()
    {
      // The version text is stored as given, neither parsed nor validated.
      VersionString = version;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="VersionQualifier"/> class.
    /// </summary>
    /// <param name="version">The version.</param>
    /// <param name="options">The options.</param>
    public VersionQualifier(string version, VersionOptions options)
      : this(version)
    {
      // Without this constructor, Options stays ExactMatch, the zero value of the enum.
      Options = options;
    }

    public string ProductName { get; set; }

    public string PackageName { get; set; }

    public string ProductVersion { get; set; }

    public byte[] Hash { get; set; }
  }
}

/*
 * Describes a product and package that an installation depends on, with an allowed version range
 * and a site or machine kind. XML serialization skips the Version properties, so the string
 * properties carry the range, and each bound falls back to a default when unset.
 */
using System;
using System.Xml.Serialization;

namespace Meltavex.Common.Installation
{
  [Serializable]
  public class Dependency
  {
    private Version _minimumVersion;
    private Version _maximumVersion;
    // Changing these means a different minimum version is required to work with v8.0.0
    private static readonly Version _DefaultMinimumVersion = new Version(8,0);
    private static readonly Version _DefaultMaximumVersion = new Version(8,99,99,99); // This value can never change.

    public enum DependencyKind
    {
      Site,
      Machine
    }

    public string Product { get; set; }
    public string Package { get; set; }

    [XmlIgnore]
    public Version MinimumVersion
    {
      // An unset minimum reads as 8.0, so MinimumVersionString writes "8.0" rather than an empty
      // value.
      get { return _minimumVersion ?? _DefaultMinimumVersion; }
      set
      {
        _minimumVersion = value;
      }
    }

    public string MinimumVersionString
    {
      get { return MinimumVersion.ToString(); }
      set
      {
        _minimumVersion = (string.IsNullOrWhiteSpace(value) ? null : Version.Parse(value));
      }
    }

    [XmlIgnore]
    public Version MaximumVersion
    {
      get { return _maximumVersion ?? _DefaultMaximumVersion; }
      set
      {
        _maximumVersion = value;
      }
    }

    public string MaximumVersionString
    {
      get { return MaximumVersion.ToString(); }
      set
      {
        _maximumVersion = (string.IsNullOrWhiteSpace(value) ? null : Version.Parse(value));
      }
    }

    [XmlAttribute(AttributeName="kind")]
    public DependencyKind Kind { get; set; }

    public Dependency()
    {

    }
  }

}

using System;
namespace Meltavex.Common.Interfaces
{
  /// <summary>
  /// Used to flag the client that an exception occurs from an issue that they should not retry.
  /// </summary>
  [Serializable()]
  public abstract class DoNotRetryBaseException : Exception
  {
    /// <summary>
    /// Derive from this type to mark an error the client should not retry.
    /// </summary>
    protected DoNotRetryBaseException(string message) : base(message) { }

    /// <summary>
    /// Serialization constructor, so derived exceptions can be serialized and rebuilt on the other
    /// side.
    /// </summary>
    public DoNotRetryBaseException(System.Runtime.Serialization.SerializationInfo info,
      System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
  }

	/// <summary>
	/// The exception that is raised when the recorded hash code of a file page
	/// does not correspond to the corresponding value associated with the retrieved
	/// page.
	/// </summary>
  [Serializable()]
  public class CorruptedPageException : Exception
  {
    /// <summary>
    /// Derives from Exception directly, not DoNotRetryBaseException, so it carries no do-not-retry
    /// flag.
    /// </summary>
    private const string _Message = "The page was altered during transmission.";

    public CorruptedPageException() : base(_Message) { }

    public CorruptedPageException(System.Runtime.Serialization.SerializationInfo info,
      System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
  }

	/// <summary>
	/// The exception that is raised when requested for a particular file page,
	/// the already necessary pages are not available.
	/// </summary>
  [Serializable()]
  public class MissingPageException : Exception
  {
    /// <summary>
    /// Also derives from Exception directly, so it is not flagged as non-retryable.
    /// </summary>
    private const string _Message = "Prior pages of this file are required and have not been received or are missing.";

    public MissingPageException() : base(_Message) { }

    public MissingPageException(System.Runtime.Serialization.SerializationInfo info,
      System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
  }  
}

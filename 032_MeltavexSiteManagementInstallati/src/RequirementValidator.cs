/*
 * Defines the validator base class, its registry of known validators and the two exceptions that
 * report failures. A caller looks up a validator by name and calls Validate. Validate runs the
 * subclass's IsValid and turns a thrown error into SystemRequirementException and a false result
 * into SystemRequirementNotMetException.
 */
using System;
using System.Collections.Generic;

namespace Meltavex.SiteManagement.Installation
{
  [Serializable]
  public class SystemRequirementException : Exception
  {
    private const string message = "The requirement {0} could not be verified.";
    public SystemRequirementException(string requirementName, Exception innerException)
      : base(string.Format(message, requirementName), innerException) { }
  }

  [Serializable]
  public class SystemRequirementNotMetException : Exception
  {
    private const string message = "The requirement {0} has not been met.";
    public SystemRequirementNotMetException(string requirementName, string actualValue, string requirementValue)
      : base(string.Format(message, requirementName))
    {
      Data["Actual Value"] = actualValue;
      Data["Requirement Value"] = requirementValue;
    }
  }

  public abstract class RequirementValidator
  {
    public abstract string RequirementName { get; }
    protected abstract bool IsValid(string argument, out string actualValue);

    /// <summary>
    /// Filled lazily on first access and then reused for the process lifetime.
    /// </summary>
    static List<RequirementValidator> _allValidators;
    public static RequirementValidator[] AllValidators
    {
      get
      {
        if (_allValidators == null)
        {
          _allValidators = new List<RequirementValidator>();

          _allValidators.Add(new MinimumRAMValidator());
          _allValidators.Add(new MinimumCLRVersion());
          _allValidators.Add(new MinimumIISVersion());
          _allValidators.Add(new MinimumDotNetFrameworkVersion());
          _allValidators.Add(new MinimumDotNetRuntimeVersion());
        }
        // Each call returns a new array copy, so callers cannot change the shared list.
        return _allValidators.ToArray();
      }
    }

    public static RequirementValidator GetValidator(string requirementName)
    {
      foreach (var processor in AllValidators)
      {
        // Names match regardless of case.
        if (requirementName.Equals(processor.RequirementName, StringComparison.InvariantCultureIgnoreCase))
        {
          // Returns a fresh instance of the matching type rather than the shared registry
          // instance.
          return (Activator.CreateInstance(processor.GetType()) as RequirementValidator);
        }
      }
      throw new NotSupportedException("The system requirement '" + requirementName + "' is not supported in this version of Site Management.");
    }
    public void Validate(string argument)
    {
      bool isValid = false;
      string actualValue;
      try
      {
        isValid = IsValid(argument, out actualValue);
      }
      catch (Exception ex)
      {
        // Any failure while checking, including a malformed argument, is reported as unverifiable,
        // with the cause kept as the inner exception.
        throw new SystemRequirementException(RequirementName, ex);
      }

      if (!isValid)
      {
        // The actual and requested values go into the exception's Data rather than its message.
        throw new SystemRequirementNotMetException(RequirementName, actualValue, argument);
      }
    }

  }
}

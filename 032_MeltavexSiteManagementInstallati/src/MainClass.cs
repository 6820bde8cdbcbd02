/*
 * Command-line entry point. For a first argument of "help" it prints the name of every registered
 * validator and stops. Otherwise it checks each "Name:value" argument through the matching
 * validator and prints the message of any failure.
 */
using System;
namespace Meltavex.SiteManagement.Installation
{
  class MainClass
  {
    static void Main(string[] args)
    {
      if ((args.Length > 0) && (args[0].Equals("help")))
      {
        Console.WriteLine("\nAvailable system requirements:");
        foreach (RequirementValidator validator in RequirementValidator.AllValidators)
        {
          Console.WriteLine(validator.RequirementName);
        }
        return;
      }
      
      foreach (string arg in args)
      {
        try
        {
          // Splitting with a count of 2 keeps any later colons in the value, so "Minimum .Net
          // Runtime Version:Microsoft.AspNetCore.App:8.0" gives "Microsoft.AspNetCore.App:8.0". An
          // argument with no colon has no index 1 and lands in the outer catch.
          string toCheck = arg.Split(":".ToCharArray(), 2)[1];
          string requirementName = arg.Split(":".ToCharArray())[0];

          try
          {
            RequirementValidator validator = RequirementValidator.GetValidator(requirementName);
            validator.Validate(toCheck);
          }
          catch (Exception e)
          {
            // Both unsupported names and failed or unverifiable checks end up here, printed as the
            // exception message only.
            Console.WriteLine(e.Message);
          }
        }
        catch
        {
          Console.WriteLine("Incorrectly formatted arguments. Pass 'help' for more info");
        }
      }
    }
  }
}

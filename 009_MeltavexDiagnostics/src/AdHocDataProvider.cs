/*
 * Wraps a delegate as an ad hoc diagnostic value provider. The descriptive info is fixed at
 * construction, and every GetValue call runs the delegate again, so values are computed on demand.
 */
using Meltavex.Diagnostics.Interfaces;
using System;

namespace Meltavex.Diagnostics
{
    public class AdHocDataProvider : IAdHocDataProvider
    {
        private readonly Func<DiagnosticValue> _delegate;

        public AdHocDataProvider(string path, string name, string helpText, InformationCost cost, Func<DiagnosticValue> valueDelegate)
            : this(new AdHocStateInfo { Cost = cost, Path = path, Name = name, HelpText = helpText }, valueDelegate)
        {
        }

        public AdHocDataProvider(AdHocStateInfo stateInfo, Func<DiagnosticValue> valueDelegate)
        {
            Info = stateInfo;
            _delegate = valueDelegate;
        }

        public AdHocStateInfo Info { get; }

        public DiagnosticValue GetValue()
        {
            // Exceptions from the delegate reach the caller; the host's readers turn them into
            // error states.
            return _delegate.Invoke();
        }
    }
}

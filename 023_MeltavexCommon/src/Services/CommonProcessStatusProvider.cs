/*
 * Keeps a single status record and hands out clones, so a caller's edits take effect only when
 * passed back through SetCommonProcessStatus.
 */
using Meltavex.Common.Interfaces;

namespace Meltavex.Common.Services
{
    public class CommonProcessStatusProvider : ICommonProcessStatusProvider
    {
        #region Constructor

        public CommonProcessStatusProvider()
        {
            _status = new CommonProcessStatus(true);
        }
        #endregion

        #region ICommonProcessStatusProvider Members

        ICommonProcessStatus ICommonProcessStatusProvider.GetCommonProcessStatus()
        {
            return _status.Clone();
        }

        void ICommonProcessStatusProvider.SetCommonProcessStatus(ICommonProcessStatus status)
        {
            // Null is ignored; any non-null status that is not a CommonProcessStatus makes the
            // cast throw InvalidCastException.
            if (status != null)
            {
                _status = (CommonProcessStatus)status;
            }
        }

        #endregion

        #region Private Members
        private CommonProcessStatus _status;

        #endregion
    }
}

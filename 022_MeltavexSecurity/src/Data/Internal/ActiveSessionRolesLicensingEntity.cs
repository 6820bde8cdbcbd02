/*
 * Carries an IP address, a product ID, a role ID and an optional session count as settable
 * properties that do nothing beyond storing the value.
 */
namespace Meltavex.Security.Data.Internal;

public class ActiveSessionRolesLicensingEntity
{
    #region Instance Variables

    private string _IpAddress;
    private int _ProductID;
    private int _RoleID;
    /// <summary>
    /// Nullable, so a missing count stays distinct from zero.
    /// </summary>
    private long? _Sessions;

    #endregion

    #region Properties

    public string IpAddress
    {
        get { return _IpAddress; }
        set
        {
            if (_IpAddress != value)
            {
                _IpAddress = value;
            }
        }
    }

    public int ProductID
    {
        get { return _ProductID; }
        set
        {
            if (_ProductID != value)
            {
                _ProductID = value;
            }
        }
    }

    public int RoleID
    {
        get { return _RoleID; }
        set
        {
            if (_RoleID != value)
            {
                _RoleID = value;
            }
        }
    }

    public long? Sessions
    {
        get { return _Sessions; }
        set
        {
            // A lifted comparison treats null and any number as different, so setting null over 5
            // clears the count.
            if (_Sessions != value)
            {
                _Sessions = value;
            }
        }
    }

    #endregion
}

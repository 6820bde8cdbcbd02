/*
 * Carries a ticket ID, the ID of its session and an expiry time; the expiry setter turns any
 * non-UTC input into UTC.
 */
using System;

namespace Meltavex.Security.Data.Internal;

/// <summary>
/// This class provides a data transfer object for storing an
/// authentication ticket tied to a session.
/// </summary>
public class AuthenticationTicket
{
    #region Instance Variables

    private Guid _AuthenticationTicketID;
    private Guid _SessionID;
    /// <summary>
    /// A new ticket holds DateTime.MinValue with Unspecified kind until the setter runs.
    /// </summary>
    private DateTime _ExpirationUTC;

    #endregion

    #region Constructors and Destructors

    /// <summary>
    /// Constructor.
    /// </summary>
    public AuthenticationTicket()
    {
    }

    #endregion

    #region Properties

    public Guid AuthenticationTicketID
    {
        get { return _AuthenticationTicketID; }
        set
        {
            if (_AuthenticationTicketID != value)
            {
                _AuthenticationTicketID = value;
            }
        }
    }

    public Guid SessionID
    {
        get { return _SessionID; }
        set
        {
            if (_SessionID != value)
            {
                _SessionID = value;
            }
        }
    }

    public DateTime ExpirationUTC
    {
        get { return _ExpirationUTC; }
        set
        {
            // Local 10:00 on a UTC+2 machine is stored as 08:00 UTC, while ToLocalTime treats
            // Unspecified 10:00 as UTC, so it stays 10:00 UTC.
            if (value.Kind != DateTimeKind.Utc)
            {
                value = value.ToLocalTime().ToUniversalTime();
            }

            if (_ExpirationUTC != value)
            {
                _ExpirationUTC = value;
            }
        }
    }

    #endregion
}

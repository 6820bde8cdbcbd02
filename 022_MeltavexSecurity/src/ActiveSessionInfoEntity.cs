/*
 * Carries a session summary, with a user name and a system flag, as plain properties.
 * ExpirationUtc is converted to UTC on set, and IsLimitedUse is derived from SessionScope rather
 * than stored.
 */
using System;

namespace Meltavex.Security;

/// <summary>
/// SecurityServer ActiveSessionInfo Entity class
/// </summary>
public class ActiveSessionInfoEntity
{
    private int _UserID;
    private string _UserName;
    private Guid _SessionID;
    private DateTime _ExpirationUtc;
    private bool _IsSystem;
    private string _SessionScope;
    private long? _LimitedUseID;
    #region Constructors

    /// <summary>
    /// Constructor
    /// </summary>
    public ActiveSessionInfoEntity()
    {
    }

    #endregion

    #region Public Properties

    public int UserID
    {
        get => _UserID;
        set
        {
            if (_UserID != value) _UserID = value;
        }
    }

    public string UserName
    {
        get => _UserName;
        set
        {
            if (_UserName != value) _UserName = value;
        }
    }

    public Guid SessionID
    {
        get => _SessionID;
        set
        {
            if (_SessionID != value) _SessionID = value;
        }
    }

    public DateTime ExpirationUtc
    {
        get => _ExpirationUtc;
        set
        {
            // Local input is shifted to UTC, and Unspecified input keeps its clock time and
            // becomes Kind Utc. At UTC+2, 09:30 Local is stored as 07:30 Utc.
            if (value.Kind != DateTimeKind.Utc)
                value = value.ToLocalTime().ToUniversalTime();
            if (_ExpirationUtc != value) _ExpirationUtc = value;
        }
    }

    public bool IsSystem
    {
        get => _IsSystem;
        set
        {
            if (_IsSystem != value) _IsSystem = value;
        }
    }

    public string SessionScope
    {
        get => _SessionScope;
        set
        {
            if (_SessionScope != value) _SessionScope = value;
        }
    }

    public long? LimitedUseID
    {
        get => _LimitedUseID;
        set
        {
            if (_LimitedUseID != value) _LimitedUseID = value;
        }
    }

    /// <summary>
    /// Used to define if a session has a <see cref="SessionScope"/>.
    /// </summary>
    public bool IsLimitedUse
    {
        get
        {
            // True only when the scope has at least one non-whitespace character.
            if (!string.IsNullOrWhiteSpace(SessionScope))
                return true;
            return false;
        }
        set
        {
            // Unlike the setter on ActiveSessionEntity, this one only ever adds a scope. True on a
            // blank scope writes "{}", true on an existing scope keeps it, and false returns at
            // once, so SessionScope is never cleared here.
            if (!value || !string.IsNullOrWhiteSpace(SessionScope))
                return;

            SessionScope = "{}";
        }
    }
    #endregion

    #region Public Methods
    #endregion
}

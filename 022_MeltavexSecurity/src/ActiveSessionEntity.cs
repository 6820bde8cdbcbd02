/*
 * Holds one active session as plain settable properties. Setters convert times as they arrive:
 * CreatedOnDate and LastActivity are kept in local time, and ExpirationUtc is kept in UTC.
 * IsLimitedUse has no field of its own; it reads and writes SessionScope.
 */
using System;

namespace Meltavex.Security;

/// <summary>
/// SecurityServer ActiveSession Entity class
/// </summary>
public class ActiveSessionEntity
{
	private int _AuthenticationMethodID;
	private DateTime _CreatedOnDate;
	private DateTime _ExpirationUtc;
	private string _IPAddress;
	private DateTime _LastActivity;
	private int _ProductID;
	private Guid? _RootSessionID;
	private Guid _SessionID;
	private int _UserID;
	private string _SessionScope;
	private long? _LimitedUseID;
	#region Constructors

	/// <summary>
	/// Constructor
	/// </summary>
	public ActiveSessionEntity()
	{
	}

	#endregion

	#region Public Properties

	public int AuthenticationMethodID
	{
		get => _AuthenticationMethodID;
		set
		{
			if (_AuthenticationMethodID != value) _AuthenticationMethodID = value;
		}
	}

	public DateTime CreatedOnDate
	{
		get => _CreatedOnDate;
		set
		{
			// Utc input is shifted to local time. Unspecified input is read as local, so its clock
			// time stays the same and its Kind becomes Local. At UTC+2, 12:00 Utc is stored as
			// 14:00 Local.
			if (value.Kind != DateTimeKind.Local)
				value = value.ToUniversalTime().ToLocalTime();
			if (_CreatedOnDate != value) _CreatedOnDate = value;
		}
	}

	public DateTime ExpirationUtc
	{
		get => _ExpirationUtc;
		set
		{
			// This mirrors the local rule: Local input is shifted to UTC, and Unspecified input
			// keeps its clock time as Kind Utc. At UTC+2, 14:00 Local becomes 12:00 Utc.
			if (value.Kind != DateTimeKind.Utc)
				value = value.ToLocalTime().ToUniversalTime();
			if (_ExpirationUtc != value) _ExpirationUtc = value;
		}
	}

	public string IPAddress
	{
		get => _IPAddress;
		set
		{
			if (_IPAddress != value) _IPAddress = value;
		}
	}

	public DateTime LastActivity
	{
		get => _LastActivity;
		set
		{
			// Same local-time conversion as CreatedOnDate.
			if (value.Kind != DateTimeKind.Local)
				value = value.ToUniversalTime().ToLocalTime();
			if (_LastActivity != value) _LastActivity = value;
		}
	}

	public int ProductID
	{
		get => _ProductID;
		set
		{
			if (_ProductID != value) _ProductID = value;
		}
	}

	public Guid? RootSessionID
	{
		get => _RootSessionID;
		set
		{
			if (_RootSessionID != value) _RootSessionID = value;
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
	public int UserID
	{
		get => _UserID;
		set
		{
			if (_UserID != value) _UserID = value;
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
			if (!string.IsNullOrWhiteSpace(SessionScope))
				return true;
			return false;
		}
		set
		{
			// Returning when nothing changes keeps an existing scope when true is set again.
			// Otherwise true writes "{}" and false sets null. A whitespace-only scope already
			// reads false, so setting false leaves it untouched.
			if (value == IsLimitedUse)
				return;

			SessionScope = value ? "{}" : null;
		}
	}

	#endregion

	#region Public Methods
	#endregion	
}

/*
 * Holds one record keyed by a Guid: a parameters string, an optional UTC expiry, a use counter
 * with an optional cap, and a required response with a case flag. Only ExpirationUtc has logic;
 * every other setter stores what it is given.
 */
using System;

namespace Meltavex.Security;

/// <summary>
/// SecurityServer ExternalParametersLookup Entity class
/// </summary>
public class ExternalParametersLookupEntity {
	
	private Guid _ParameterUid;
	private string _Parameters;
	private DateTime? _ExpirationUtc;
	private int _ProductId;
	private string _AuditAs;
	private int _TotalUses;
	private int? _MaximumUses;
	private string _RequiredResponse;
	private bool _RequiredResponseCaseinsensitive;
	#region Constructors

	/// <summary>
	/// Constructor
	/// </summary>
	public ExternalParametersLookupEntity()
	{
	}

	#endregion

	#region Public Properties

	public Guid ParameterUid
	{
		get { return _ParameterUid;  }
		set
		{
			if(_ParameterUid != value) _ParameterUid = value;
		}
	}

	public string Parameters
	{
		get { return _Parameters;  }
		set
		{
			if(_Parameters != value) _Parameters = value;
		}
	}

	public DateTime? ExpirationUtc
	{
		get { return _ExpirationUtc;  }
		set
		{
			// Non-null values are held as UTC. Local values are shifted and
			// Unspecified ones are relabelled. At UTC+2, 14:00 Local becomes 12:00 Utc. Null
			// passes through and stays null.
			if (value.HasValue && value.Value.Kind != DateTimeKind.Utc)
				value = value.Value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value.Value, DateTimeKind.Utc) : value.Value.ToUniversalTime();
			if (_ExpirationUtc != value) _ExpirationUtc = value;
		}
	}

	public int ProductId
	{
		get { return _ProductId;  }
		set
		{
			if(_ProductId != value) _ProductId = value;
		}
	}

	public string AuditAs
	{
		get { return _AuditAs;  }
		set
		{
			if(_AuditAs != value) _AuditAs = value;
		}
	}

	/// <summary>
	/// No check relates TotalUses to MaximumUses here, so a count above the cap, or a negative
	/// count, is stored as given.
	/// </summary>
	public int TotalUses
	{
		get { return _TotalUses;  }
		set
		{
			if(_TotalUses != value) _TotalUses = value;
		}
	}

	/// <summary>
	/// Nullable, so having no cap is kept as null and is not confused with a cap of 0.
	/// </summary>
	public int? MaximumUses
	{
		get { return _MaximumUses;  }
		set
		{
			if(_MaximumUses != value) _MaximumUses = value;
		}
	}

	public string RequiredResponse
	{
		get { return _RequiredResponse;  }
		set
		{
			if(_RequiredResponse != value) _RequiredResponse = value;
		}
	}

	/// <summary>
	/// This is only a flag; this class does no response comparison.
	/// </summary>
	public bool RequiredResponseCaseinsensitive
	{
		get { return _RequiredResponseCaseinsensitive;  }
		set
		{
			if(_RequiredResponseCaseinsensitive != value) _RequiredResponseCaseinsensitive = value;
		}
	}

	#endregion

	#region Public Methods
	#endregion
}

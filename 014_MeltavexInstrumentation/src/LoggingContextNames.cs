/*
 * Defines a flat set of string keys, one public static readonly field per key, for naming
 * attributes in logging context; the class has no methods and holds no state beyond these fields.
 * Most values equal their field name, so the identifier and the key read the same. Several do not:
 * some drop or change a word, some differ in letter case, some fields share one value, and some
 * join words with the non-breaking space U+00A0 or with ordinary spaces. Because keys are matched
 * as whole strings, anyone reading or searching these keys must go by the string values, not by
 * the field names.
 */
namespace Meltavex.Instrumentation
{
    /// <summary>
    /// Standardized names for common context attribute names.
    /// These names should be used instead of hardcoding strings for their respective values for consistency in logging.
    /// </summary>
    public static class LoggingContextNames
	{
		/// <summary>
		/// Every field here is static readonly rather than const, so its value is set once during
		/// type initialization and read at run time. Assemblies that use a field pick up a changed
		/// value without being recompiled, but the fields cannot serve as switch case labels or
		/// attribute arguments, which require constants. This field starts a triple with
		/// AbsentReasonCodeDescription and AbsentReasonCodeSystem, which puts a code, its
		/// description and its system under three separate keys; GCode and GCodeModifier further
		/// down use the same shape.
		/// </summary>
		public static readonly string AbsentReasonCode = "AbsentReasonCode";
        public static readonly string AbsentReasonCodeDescription = "AbsentReasonCodeDescription";
        public static readonly string AbsentReasonCodeSystem = "AbsentReasonCodeSystem";
        public static readonly string Accession = "Accession";
        public static readonly string AccessType = "AccessType";
        /// <summary>
        /// Account, AccountID and AccountNumber are three separate strings, so a value written
        /// under AccountID is never found by a lookup on Account, and the reverse also holds.
        /// </summary>
        public static readonly string Account = "Account";
        public static readonly string AccountID = "AccountID";
        public static readonly string AccountNumber = "AccountNumber";
        public static readonly string Action = "Action";
        /// <summary>
        /// Active and IsActive both exist, with the values "Active" and "IsActive"; they are
        /// different keys, so a reader that checks one will not see a value written under the
        /// other.
        /// </summary>
        public static readonly string Active = "Active";
        public static readonly string AddedUsers = "AddedUsers";
        /// <summary>
        /// The value "Address" is also the value of DicomAddress, so entries written through either
        /// field end up under the same key. Address1 and Address2 are separate keys, and each of
        /// the three has an Old-prefixed partner: OldAddress, OldAddress1 and OldAddress2.
        /// </summary>
        public static readonly string Address = "Address";
        public static readonly string Address1 = "Address1";
        public static readonly string Address2 = "Address2";
        public static readonly string AdjustmentAmount = "AdjustmentAmount";
        public static readonly string AdjustmentCode = "AdjustmentCode";
        public static readonly string AdjustmentNote = "AdjustmentNote";
        public static readonly string AdjustmentQuantity = "AdjustmentQuantity";
        public static readonly string AETitle = "AE\u00A0Title";
        public static readonly string AgreementID = "AgreementID";
        public static readonly string AlertID = "AlertID";
        public static readonly string AlertType = "AlertType";
        public static readonly string AmountDue = "AmountDue";
        public static readonly string AnatomicalAreaID = "AnatomicalAreaID";
        public static readonly string AnatomicalAreas = "AnatomicalAreas";
        public static readonly string Application = "Application";
        public static readonly string ApplyPatientPayment = "ApplyPatientPayment";
        public static readonly string Archive = "Archive";
        public static readonly string ArchiveUID = "ArchiveUID";
        public static readonly string ArchiveAddress = "ArchiveAddress";
        public static readonly string ArchiveAETitle = "ArchiveAETitle";
        public static readonly string ArchivePort = "ArchivePort";
        /// <summary>
        /// ArchiveKind and ArchiveType put a non-breaking space between their words, while
        /// ArchiveUID, ArchiveAddress, ArchiveAETitle and ArchivePort above have no separator. A
        /// search for "Archive Kind" with an ordinary space finds nothing. Old-prefixed partners
        /// exist only for Archive, ArchiveAddress, ArchiveAETitle and ArchivePort, not for
        /// ArchiveUID, ArchiveKind or ArchiveType.
        /// </summary>
        public static readonly string ArchiveKind = "Archive\u00A0Kind";
        public static readonly string ArchiveType = "Archive\u00A0Type";
        public static readonly string Arguments = "Arguments";
        public static readonly string AssessmentID = "AssessmentID";
        public static readonly string Assignable = "Assignable";
        /// <summary>
        /// Keys are case-sensitive under ordinal comparison. This value ends in "Id", while most
        /// identifier keys here end in "ID", such as PhysicianID and ReferringPhysicianID, so a
        /// lookup spelled "AssignedPhysicianID" misses it. InteractionId, ICDId and ResellerId use
        /// the same lower-case form.
        /// </summary>
        public static readonly string AssignedPhysicianId = "AssignedPhysicianId";
        public static readonly string AssignedPhysicianName = "AssignedPhysicianName";
        public static readonly string AssignedUserName = "AssignedUserName";
        public static readonly string AuditAs = "AuditAs";
        public static readonly string AuditAsUserName = "AuditAsUserName";
        public static readonly string AuthorizationCode = "AuthorizationCode";
        public static readonly string AuthorizedAmount = "AuthorizedAmount";
        /// <summary>
        /// Result codes and their messages go under paired keys, a Code key and a Message key for
        /// each source; CardSecurityCodeResultCode and CardSecurityCodeResultMessage below follow
        /// the same pairing.
        /// </summary>
        public static readonly string AVSResultCode = "AVSResultCode";
        public static readonly string AVSResultMessage = "AVSResultMessage";
        public static readonly string Balance = "Balance";
        public static readonly string BatchData = "BatchData";
        public static readonly string BatchID = "BatchID";
        public static readonly string BatchQueue = "BatchQueue";
        public static readonly string BatchReferenceID = "BatchReferenceID";
        public static readonly string BatchRunID = "BatchRunID";
        public static readonly string BatchSequenceID = "BatchSequenceID";
        public static readonly string BatchStatus = "BatchStatus";
        public static readonly string BatchStatusDate = "BatchStatusDate";
        public static readonly string BatchType = "BatchType";
        public static readonly string BillingActionID = "BillingActionID";
        public static readonly string BillingBrokerID = "BillingBrokerID";
        public static readonly string BillingEntityID = "BillingEntityID";
        /// <summary>
        /// The four modifier keys are numbered 1 through 4, with no zero slot. A caller mapping a
        /// zero-based list must add one to each index, so index 2 goes to BillingModifier3. There
        /// is no key for a fifth modifier.
        /// </summary>
        public static readonly string BillingModifier1 = "BillingModifier1";
        public static readonly string BillingModifier2 = "BillingModifier2";
        public static readonly string BillingModifier3 = "BillingModifier3";
        public static readonly string BillingModifier4 = "BillingModifier4";
        public static readonly string BillingNumber = "BillingNumber";
        public static readonly string BillingType = "BillingType";
        public static readonly string Browser = "Browser";
        public static readonly string BrowserVersion = "BrowserVersion";
        public static readonly string CacheDirectory = "CacheDirectory";
        public static readonly string CallingProcess = "CallingProcess";
        public static readonly string CardHolder = "CardHolder";
        public static readonly string CardSecurityCodeResultCode = "CardSecurityCodeResultCode";
        public static readonly string CardSecurityCodeResultMessage = "CardSecurityCodeResultMessage";
        public static readonly string CaseNumber = "CaseNumber";
        public static readonly string CategoryID = "CategoryID";
        public static readonly string CategoryName = "CategoryName";
        public static readonly string ChartName = "ChartName";
        public static readonly string City = "City";
        public static readonly string ClaimAdjustmentDetailID = "ClaimAdjustmentDetailID";
        public static readonly string ClaimAdjustmentID = "ClaimAdjustmentID";
        public static readonly string ClaimAdjustmentStatus = "ClaimAdjustmentStatus";
        public static readonly string ClaimContact = "ClaimContact";
        public static readonly string ClaimDetailID = "ClaimDetailID";
        public static readonly string ClaimID = "ClaimID";
        public static readonly string ClaimStatus = "ClaimStatus";
        public static readonly string ClaimSubmittalID = "ClaimSubmittalID";
        public static readonly string CommandName = "CommandName";
        public static readonly string CompanyName = "CompanyName";
        public static readonly string CompletedByUser = "CompletedByUser";
        public static readonly string Compression = "Compression";
        public static readonly string ConfigurationName = "ConfigurationName";
        public static readonly string ConfigurationType = "ConfigurationType";
        public static readonly string ConnectionString = "ConnectionString";
        public static readonly string ConsultationDateTime = "ConsultationDateTime";
        public static readonly string ConsultingPhysicians = "ConsultingPhysicians";
        /// <summary>
        /// The value joins its words with a non-breaking space. ProcedureCode, ServiceCode and
        /// ModifierCode use no separator, so this is the only code key in that group whose words
        /// are split.
        /// </summary>
        public static readonly string CPTCode = "CPT\u00A0Code";
        /// <summary>
        /// CreationDateMin and CreationDateMax are separate keys for the two ends of a range. They
        /// are distinct from the single CreationDate key and from the DateRange key below.
        /// OldCreationDate pairs only with CreationDate.
        /// </summary>
        public static readonly string CreationDate = "CreationDate";
        public static readonly string CreationDateMax = "CreationDateMax";
        public static readonly string CreationDateMin = "CreationDateMin";
        public static readonly string CreationUser = "CreationUser";
        public static readonly string CreatorName = "CreatorName";
        /// <summary>
        /// The value has a non-breaking space between its two words, but CTDIVolumeMean on the next
        /// line has no separator. Adding "Mean" to this value therefore gives a string containing
        /// U+00A0, which does not equal "CTDIVolumeMean".
        /// </summary>
        public static readonly string CTDIVolume = "CTDI\u00A0Volume";
        public static readonly string CTDIVolumeMean = "CTDIVolumeMean";
        public static readonly string CultureCode = "CultureCode";
        /// <summary>
        /// Custom1 to Custom6 and CustomField1 to CustomField3 are two unrelated numbered series of
        /// different lengths, both starting at 1. Only the CustomField series has Old-prefixed
        /// partners (OldCustomField1 to OldCustomField3). PatientCustomField1 to 3 and
        /// PersonCustomField1 to 3 further down are more separate keys, and of those only the
        /// Person series has Old partners.
        /// </summary>
        public static readonly string Custom1 = "Custom1";
        public static readonly string Custom2 = "Custom2";
        public static readonly string Custom3 = "Custom3";
        public static readonly string Custom4 = "Custom4";
        public static readonly string Custom5 = "Custom5";
        public static readonly string Custom6 = "Custom6";
        public static readonly string CustomerNumber = "CustomerNumber";
        public static readonly string CustomField1 = "CustomField1";
        public static readonly string CustomField2 = "CustomField2";
        public static readonly string CustomField3 = "CustomField3";
        public static readonly string DatasetID = "DatasetID";
        public static readonly string DatasetUID = "DatasetUID";
        public static readonly string DataSourceName = "DataSourceName";
        public static readonly string DateOfBirth = "DateOfBirth";
        public static readonly string DateRange = "DateRange";
        public static readonly string DaysOfTheWeek = "DaysOfTheWeek";
        public static readonly string DecisionSupportNumber = "DecisionSupportNumber";
        public static readonly string DefaultFacilityName = "DefaultFacilityName";
        public static readonly string DefaultPropertyKey = "DefaultPropertyKey";
        public static readonly string Department = "Department";
        public static readonly string DependencyID = "DependencyID";
        public static readonly string Description = "Description";
        public static readonly string DestinationID = "DestinationID";
        public static readonly string DestinationIPAddress = "DestinationIPAddress";
        public static readonly string DestinationMachineName = "DestinationMachineName";
        public static readonly string DestinationName = "DestinationName";
        /// <summary>
        /// The value is "Address", not "DicomAddress", which is identical to Address above. Entries
        /// written through either field therefore share one key and cannot be told apart once
        /// written, and a log search for the text "DicomAddress" finds nothing from this field.
        /// </summary>
        public static readonly string DicomAddress = "Address";
        public static readonly string DicomTag = "DicomTag";
        public static readonly string DicomValue = "DicomValue";
        public static readonly string DictationID = "DictationID";
        public static readonly string Directory = "Directory";
        public static readonly string DiskVolume = "DiskVolume";
        public static readonly string DisplayedImageCount = "DisplayedImageCount";
        public static readonly string DisplayName = "DisplayName";
        public static readonly string DistributionMethod = "DistributionMethod";
        public static readonly string DistributionRuleID = "DistributionRuleID";
        public static readonly string DistributionSettingsID = "DistributionSettingsID";
        public static readonly string DLP = "DLP";
        public static readonly string DocCategoryName = "DocCategoryName";
        public static readonly string DocCategoryType = "DocCategoryType";
        public static readonly string DocID = "DocID";
        public static readonly string DocType = "DocType";
        public static readonly string Domain = "Domain";
        public static readonly string Edition = "Edition";
        public static readonly string EffectiveDate = "EffectiveDate";
        public static readonly string EIN = "EIN";
        public static readonly string EmailAddress = "EmailAddress";
        public static readonly string EmergencyContact = "EmergencyContact";
        public static readonly string EmergencyContactPhone = "EmergencyContactPhone";
        public static readonly string EmployerName = "EmployerName";
        public static readonly string EmploymentStatus = "EmploymentStatus";
        public static readonly string Enabled = "Enabled";
        /// <summary>
        /// EndDateTime and EndStep have start partners StartDateTime and StartStep further down.
        /// The bare Start key pairs with Stop, not with an End key.
        /// </summary>
        public static readonly string EndDateTime = "EndDateTime";
        public static readonly string EndStep = "EndStep";
        public static readonly string EntryID = "EntryID";
        public static readonly string ErrorCode = "ErrorCode";
        public static readonly string ErroredUser = "ErroredUser";
        public static readonly string ErrorMessage = "ErrorMessage";
        public static readonly string EthnicityGroup = "EthnicityGroup";
        public static readonly string EventType = "EventType";
        public static readonly string Expiration = "Expiration";
        public static readonly string ExternalID = "ExternalID";
        public static readonly string ExternalProcessExecutableName = "ExternalProcessExecutableName";
        public static readonly string FacilityID = "FacilityID";
        public static readonly string FacilityName = "FacilityName";
        public static readonly string FaxJobID = "FaxJobID";
        public static readonly string FaxNum = "FaxNum";
        public static readonly string FeaturesDisabled = "FeaturesDisabled";
        public static readonly string FeaturesEnabled = "FeaturesEnabled";
        public static readonly string FeeStructureID = "FeeStructureID";
        public static readonly string FileID = "FileID";
        public static readonly string FileImportCount = "FileImportCount";
        public static readonly string FileName = "FileName";
        public static readonly string FileType = "FileType";
        public static readonly string FilterType = "FilterType";
        /// <summary>
        /// The value "FirstName" is also the value of PatientFirstName, and LastName shares
        /// "LastName" with PatientLastName. Patient names and other first or last names written
        /// through these fields therefore land under the same keys.
        /// </summary>
        public static readonly string FirstName = "FirstName";
        public static readonly string FormID = "FormID";
        public static readonly string ForwardID = "ForwardID";
        public static readonly string FrequencyID = "FrequencyID";
        public static readonly string FriendlyName = "FriendlyName";
        /// <summary>
        /// GCode, GCodeDescription and GCodeSystem follow the code, description and system triple.
        /// For the modifier, the system key is GCodeModifierCodeSystem, with an extra "Code".
        /// Building it by adding "System" to GCodeModifier would give "GCodeModifierSystem", a
        /// value no field here holds.
        /// </summary>
        public static readonly string GCode = "GCode";
        public static readonly string GCodeDescription = "GCodeDescription";
        public static readonly string GCodeSystem = "GCodeSystem";
        public static readonly string GCodeModifier = "GCodeModifier";
        public static readonly string GCodeModifierDescription = "GCodeModifierDescription";
        public static readonly string GCodeModifierCodeSystem = "GCodeModifierCodeSystem";
        public static readonly string Gender = "Gender";
        /// <summary>
        /// The value "Group" is shared with PatientGroup, whose value is also "Group", so both
        /// fields write the same key. PatientGroupDescription keeps its full name, and
        /// OldPatientGroup and NewPatientGroup use the "PatientGroup" stem, which the unprefixed
        /// PatientGroup field does not carry.
        /// </summary>
        public static readonly string Group = "Group";
        public static readonly string GroupCode = "GroupCode";
        public static readonly string GroupNumber = "GroupNumber";
        public static readonly string HangingProtocolName = "HangingProtocolName";
        /// <summary>
        /// HardLimit and SoftLimit further down are separate keys, each with an Old partner
        /// (OldHardLimit and OldSoftLimit).
        /// </summary>
        public static readonly string HardLimit = "HardLimit";
        public static readonly string HasTransactionKeyChanged = "HasTransactionKeyChanged";
        /// <summary>
        /// HL7 keys carry their own prefix and stay apart from the generic ones: HL7Port differs
        /// from Port, HL7StepNumber from StepNumber and HL7ErrorCode from ErrorCode. A reader
        /// collecting every port or error code must check both spellings. HL7NativeErrorCode and
        /// HL7SocketErrorCode are two more error-code keys, and HL7CurrentSuccessRatio and
        /// HL7OutgoingMinimumSuccessRatio are distinct ratio keys.
        /// </summary>
        public static readonly string HL7Acknowledgment = "HL7Acknowledgment";
        public static readonly string HL7Address = "HL7Address";
        public static readonly string HL7CurrentSuccessRatio = "HL7CurrentSuccessRatio";
        public static readonly string HL7Element = "HL7Element";
        public static readonly string HL7ErrorCode = "HL7ErrorCode";
        public static readonly string HL7NativeErrorCode = "HL7NativeErrorCode";
        public static readonly string HL7OutgoingMinimumSuccessRatio = "HL7OutgoingMinimumSuccessRatio";
        public static readonly string HL7Port = "HL7Port";
        public static readonly string HL7SocketErrorCode = "HL7SocketErrorCode";
        public static readonly string HL7StepNumber = "HL7StepNumber";
        public static readonly string HomePhone = "HomePhone";
        public static readonly string HostAddress = "HostAddress";
        /// <summary>
        /// Three casings of one prefix appear here: "Icd" in IcdCodeVersion and "ICD" in ICDDisplay
        /// and ICDId, whose identifier also ends in lower-case "Id". Their Old partners are
        /// OldIcdCodeVersion, OldICDDisplay and OldICD; the last drops the "Id" suffix, so "Old"
        /// plus this key's value does not give any Old key.
        /// </summary>
        public static readonly string IcdCodeVersion = "IcdCodeVersion";
        public static readonly string ICDDisplay = "ICDDisplay";
        public static readonly string ICDId = "ICDId";
        public static readonly string Identifiers = "Identifiers";
        public static readonly string ImageNumber = "ImageNumber";
        public static readonly string ImportPath = "ImportPath";
        public static readonly string IncomingMessageID = "IncomingMessageID";
        public static readonly string IndirectUserName = "IndirectUserName";
        public static readonly string InstanceNumber = "InstanceNumber";
        public static readonly string InsuranceCompanyID = "InsuranceCompanyID";
        public static readonly string InsuranceCompanyName = "InsuranceCompanyName";
        public static readonly string InsuranceID = "InsuranceID";
        public static readonly string InsurancePlanName = "InsurancePlanName";
        public static readonly string InsuredCardNumber = "InsuredCardNumber";
        public static readonly string InsuredPersonID = "InsuredPersonID";
        public static readonly string InsuredRelationToPatient = "InsuredRelationToPatient";
        public static readonly string InteractionId = "InteractionId";
        public static readonly string InterfaceName = "InterfaceName";
        public static readonly string InternalReferenceID = "InternalReferenceID";
        public static readonly string IPAddress = "IPAddress";
        public static readonly string IsActive = "IsActive";
        public static readonly string IsContractPayment = "IsContractPayment";
        public static readonly string IsCriticalProtocol = "IsCriticalProtocol";
        /// <summary>
        /// The value drops the "Is" of the field name and joins its words with a non-breaking
        /// space, giving "Employment Related" with U+00A0. IsInjury ("Injury") and
        /// IsOtherAccidentRelated follow the same rule. IsInCollections, IsOnHold, IsPriority,
        /// IsStat and the other Is fields keep the prefix and have no separator.
        /// </summary>
        public static readonly string IsEmploymentRelated = "Employment\u00A0Related";
        public static readonly string IsInCollections = "IsInCollections";
        public static readonly string IsInjury = "Injury";
        public static readonly string IsOnHold = "IsOnHold";
        public static readonly string IsOtherAccidentRelated = "Other\u00A0Accident\u00A0Related";
        public static readonly string IsPriority = "IsPriority";
        public static readonly string IsReferringPhysician = "IsReferringPhysician";
        public static readonly string IsStat = "IsStat";
        public static readonly string Key = "Key";
        public static readonly string Label = "Label";
        public static readonly string Last4CardNumber = "Last4CardNumber";
        public static readonly string LastBillDate = "LastBillDate";
        public static readonly string LastDatasetID = "LastDatasetID";
        public static readonly string LastName = "LastName";
        public static readonly string LastPaymentAmount = "LastPaymentAmount";
        public static readonly string LastPaymentDate = "LastPaymentDate";
        /// <summary>
        /// The value has non-breaking spaces between its three words, while the plain Expiration
        /// key above is a single word. The two are unrelated strings.
        /// </summary>
        public static readonly string LastReadExpiration = "Last\u00A0Read\u00A0Expiration";
        public static readonly string LastVisitDate = "LastVisitDate";
        public static readonly string Level = "Level";
        public static readonly string LicensedSpaceGB = "LicensedSpaceGB";
        public static readonly string Lifetime = "Lifetime";
        public static readonly string LimitedUseAccessType = "LimitedUseAccessType";
        public static readonly string LineAmount = "LineAmount";
        /// <summary>
        /// LocalAETitle and LocalPort are separate from AETitle and Port, and each has its own Old
        /// partner (OldLocalAETitle and OldLocalPort). LocalDatasetVersion pairs with
        /// ServerDatasetVersion further down, not with an Old key.
        /// </summary>
        public static readonly string LocalAETitle = "LocalAETitle";
        public static readonly string LocalDatasetVersion = "LocalDatasetVersion";
        public static readonly string LocalPort = "LocalPort";
        public static readonly string LocationID = "LocationID";
        public static readonly string LockID = "LockID";
        public static readonly string MachineID = "MachineID";
        public static readonly string MachineName = "MachineName";
        public static readonly string MappingID = "MappingID";
        public static readonly string MappingParameter = "MappingParameter";
        public static readonly string MaritalStatus = "MaritalStatus";
        public static readonly string MedicalGroupID = "MedicalGroupID";
        public static readonly string MedicalGroupName = "MedicalGroupName";
        public static readonly string Memo = "Memo";
        public static readonly string MerchantAccountID = "MerchantAccountID";
        public static readonly string MerchantID = "MerchantID";
        public static readonly string MessageControlID = "MessageControlID";
        public static readonly string MessageCount = "MessageCount";
        public static readonly string MessageProcessorID = "MessageProcessorID";
        public static readonly string MessageQueueEntryID = "MessageQueueEntryID";
        public static readonly string MessageType = "MessageType";
        public static readonly string Method = "Method";
        public static readonly string MiddleName = "MiddleName";
        /// <summary>
        /// MinFreeGB and MinimumFreeSpaceGB are two distinct keys. A value written under one is not
        /// visible to a reader of the other, so anyone querying a minimum free space figure must
        /// check both.
        /// </summary>
        public static readonly string MinFreeGB = "MinFreeGB";
        public static readonly string MinimumFreeSpaceGB = "MinimumFreeSpaceGB";
        public static readonly string MobilePhone = "MobilePhone";
        /// <summary>
        /// Modalities and Modality differ only by their ending and are separate keys, as are
        /// ModalityID and ModalityType. Only Modality has an Old partner (OldModality).
        /// </summary>
        public static readonly string Modalities = "Modalities";
        public static readonly string Modality = "Modality";
        public static readonly string ModalityID = "ModalityID";
        public static readonly string ModalityType = "ModalityType";
        public static readonly string ModifiedDate = "ModifiedDate";
        public static readonly string ModifiedUser = "ModifiedUser";
        public static readonly string ModifierCode = "ModifierCode";
        public static readonly string ModifierID = "ModifierID";
        public static readonly string MonitoredPath = "MonitoredPath";
        /// <summary>
        /// The value "Name" is shared with PatientFullName, whose value is also "Name", so both
        /// fields write the same key. PatientName and PersonName are different strings and do not
        /// collide with it.
        /// </summary>
        public static readonly string Name = "Name";
        /// <summary>
        /// Each of the five New-prefixed keys has an Old-prefixed partner with the same stem:
        /// OldPatientGroup, OldPatientID, OldPhysicianID, OldSessionTimeOut and OldStudyUID. For
        /// the group, the stem "PatientGroup" appears only in the New and Old forms, because the
        /// unprefixed PatientGroup field holds "Group".
        /// </summary>
        public static readonly string NewPatientGroup = "NewPatientGroup";
        public static readonly string NewPatientID = "NewPatientID";
        public static readonly string NewPhysicianID = "NewPhysicianID";
        public static readonly string NewSessionTimeOut = "NewSessionTimeOut";
        public static readonly string NewStudyUID = "NewStudyUID";
        public static readonly string Notes = "Notes";
        public static readonly string NotificationType = "NotificationType";
        public static readonly string NPI = "NPI";
        public static readonly string NumberOfPriorsReferenced = "NumberOfPriorsReferenced";
        public static readonly string NumberOfRelatedMR = "NumberOfRelatedMR";
        public static readonly string NumberOfRelatedUS = "NumberOfRelatedUS";
        public static readonly string NumTries = "NumTries";
        public static readonly string ObjectID = "ObjectID";
        public static readonly string ObservationAlternateID = "ObservationAlternateID";
        public static readonly string ObservationCodeSystem = "ObservationCodeSystem";
        public static readonly string ObservationDescription = "ObservationDescription";
        public static readonly string ObservationID = "ObservationID";
        public static readonly string ObsoleteDate = "ObsoleteDate";
        /// <summary>
        /// This value separates its words with ordinary spaces (U+0020), not the non-breaking
        /// spaces used in keys such as OldIsInjury, and the class has no unprefixed partner for it.
        /// OldManagementConsoleUrl, OldOffsiteProviderInfo and OldStorageUrl below share this
        /// plain-space form.
        /// </summary>
        public static readonly string OldAccountControlApiUrl = "Old Account Control Api Url";
        /// <summary>
        /// From here on, most Old-prefixed values equal their field name, with "Old" followed
        /// directly by the stem; for example, City holds "City" and OldCity holds "OldCity". The
        /// exceptions put U+00A0 after "Old" (the Is and Responsible keys), use ordinary spaces
        /// (the Url keys and OldOffsiteProviderInfo), or differ in case from their partner
        /// (OldTimeOutMinutes).
        /// </summary>
        public static readonly string OldAddress = "OldAddress";
        public static readonly string OldAddress1 = "OldAddress1";
        public static readonly string OldAddress2 = "OldAddress2";
        public static readonly string OldAETitle = "OldAETitle";
        public static readonly string OldArchive = "OldArchive";
        public static readonly string OldArchiveAddress = "OldArchiveAddress";
        public static readonly string OldArchiveAETitle = "OldArchiveAETitle";
        public static readonly string OldArchivePort = "OldArchivePort";
        public static readonly string OldAssignable = "OldAssignable";
        public static readonly string OldDecisionSupportNumber = "OldDecisionSupportNumber";
        public static readonly string OldGCode = "OldGCode";
        public static readonly string OldGCodeModifier = "OldGCodeModifier";
        public static readonly string OldBillingNumber = "OldBillingNumber";
        public static readonly string OldCity = "OldCity";
        public static readonly string OldCompression = "OldCompression";
        public static readonly string OldCreationDate = "OldCreationDate";
        public static readonly string OldCustomField1 = "OldCustomField1";
        public static readonly string OldCustomField2 = "OldCustomField2";
        public static readonly string OldCustomField3 = "OldCustomField3";
        public static readonly string OldDateOfBirth = "OldDateOfBirth";
        public static readonly string OldDescription = "OldDescription";
        public static readonly string OldDicomTag = "OldDicomTag";
        public static readonly string OldDisplayName = "OldDisplayName";
        public static readonly string OldDistributionSettingsID = "OldDistributionSettingsID";
        public static readonly string OldEIN = "OldEIN";
        public static readonly string OldEmailAddress = "OldEmailAddress";
        public static readonly string OldEmployerName = "OldEmployerName";
        public static readonly string OldEmploymentStatus = "OldEmploymentStatus";
        public static readonly string OldEthnicityGroup = "OldEthnicityGroup";
        public static readonly string OldExternalID = "OldExternalID";
        public static readonly string OldFaxNum = "OldFaxNum";
        public static readonly string OldFirstName = "OldFirstName";
        public static readonly string OldGender = "OldGender";
        public static readonly string OldHardLimit = "OldHardLimit";
        public static readonly string OldHomePhone = "OldHomePhone";
        public static readonly string OldICD = "OldICD";
        public static readonly string OldIcdCodeVersion = "OldIcdCodeVersion";
        public static readonly string OldICDDisplay = "OldICDDisplay";
        /// <summary>
        /// "Old" is followed by a non-breaking space, not joined directly to the stem. Adding "Old"
        /// to the value of IsEmploymentRelated gives "OldEmployment Related", with one U+00A0, and
        /// that does not equal this value, which has two. OldIsInjury and OldIsOtherAccidentRelated
        /// are built the same way.
        /// </summary>
        public static readonly string OldIsEmploymentRelated = "Old\u00A0Employment\u00A0Related";
        public static readonly string OldIsInjury = "Old\u00A0Injury";
        public static readonly string OldIsOtherAccidentRelated = "Old\u00A0Other\u00A0Accident\u00A0Related";
        public static readonly string OldIsReferringPhysician = "OldIsReferringPhysician";
        public static readonly string OldLabel = "OldLabel";
        public static readonly string OldLastName = "OldLastName";
        public static readonly string OldLevel = "OldLevel";
        public static readonly string OldLocalAETitle = "OldLocalAETitle";
        public static readonly string OldLocalPort = "OldLocalPort";
        public static readonly string OldManagementConsoleUrl = "Old Management Console Url";
        public static readonly string OldMaritalStatus = "OldMaritalStatus";
        public static readonly string OldMedicalGroupID = "OldMedicalGroupID";
        public static readonly string OldMedicalGroupName = "OldMedicalGroupName";
        public static readonly string OldMiddleName = "OldMiddleName";
        public static readonly string OldMobilePhone = "OldMobilePhone";
        public static readonly string OldModality = "OldModality";
        public static readonly string OldName = "OldName";
        public static readonly string OldNPI = "OldNPI";
        public static readonly string OldNumTries = "OldNumTries";
        /// <summary>
        /// The value's stem differs from the field name: the field says OffsiteProviderInfo, but
        /// the value is "Old CloudStorageProviderInfo", joined with an ordinary space. Any search
        /// must use the value.
        /// </summary>
        public static readonly string OldOffsiteProviderInfo = "Old CloudStorageProviderInfo";
        public static readonly string OldObsoleteDate = "OldObsoleteDate";
        public static readonly string OldPatientGroup = "OldPatientGroup";
        public static readonly string OldPatientID = "OldPatientID";
        public static readonly string OldPassword = "OldPassword";
        public static readonly string OldPersonCustomField1 = "OldPersonCustomField1";
        public static readonly string OldPersonCustomField2 = "OldPersonCustomField2";
        public static readonly string OldPersonCustomField3 = "OldPersonCustomField3";
        public static readonly string OldPersonID = "OldPersonID";
        public static readonly string OldPersonNotes = "OldPersonNotes";
        public static readonly string OldPhysicianID = "OldPhysicianID";
        public static readonly string OldPort = "OldPort";
        public static readonly string OldPreferredLanguage = "OldPreferredLanguage";
        /// <summary>
        /// Old is applied on top of Previous here, giving OldPreviousFirstName, OldPreviousLastName
        /// and OldPreviousMI. The other Previous keys (email, home phone, work phone) have no
        /// Old-Previous form. Their Old-prefixed keys, OldEmailAddress, OldHomePhone and
        /// OldWorkPhone, are different strings from PreviousEmailAddress, PreviousHomePhone and
        /// PreviousWorkPhone.
        /// </summary>
        public static readonly string OldPreviousFirstName = "OldPreviousFirstName";
        public static readonly string OldPreviousLastName = "OldPreviousLastName";
        public static readonly string OldPreviousMI = "OldPreviousMI";
        public static readonly string OldPrimaryKey = "OldPrimaryKey";
        public static readonly string OldQuality = "OldQuality";
        public static readonly string OldRaceCategory = "OldRaceCategory";
        public static readonly string OldReportDistMethod1 = "OldReportDistMethod1";
        public static readonly string OldReportDistMethod2 = "OldReportDistMethod2";
        public static readonly string OldReportDistMethodStat = "OldReportDistMethodStat";
        public static readonly string OldReportStatus = "OldReportStatus";
        /// <summary>
        /// These three Old keys keep the non-breaking-space form of ResponsiblePersonID,
        /// ResponsiblePersonName and ResponsibleRelationToPatient, with U+00A0 after "Old" and
        /// between every word.
        /// </summary>
        public static readonly string OldResponsiblePersonID = "Old\u00A0Responsible\u00A0Person\u00A0ID";
        public static readonly string OldResponsiblePersonName = "Old\u00A0Responsible\u00A0Person\u00A0Name";
        public static readonly string OldResponsibleRelationToPatient = "Old\u00A0Responsible\u00A0Relation\u00A0To\u00A0Patient";
        /// <summary>
        /// OldResellerId pairs with ResellerId. The separate ReSeller field holds the hyphenated
        /// "Re-Seller", which matches neither ResellerId key and has no Old partner.
        /// </summary>
        public static readonly string OldResellerId = "OldResellerId";
        public static readonly string OldRouteRelated = "OldRouteRelated";
        public static readonly string OldRoutingZone = "OldRoutingZone";
        public static readonly string OldSecondaryKey = "OldSecondaryKey";
        public static readonly string OldSessionTimeOut = "OldSessionTimeOut";
        public static readonly string OldSoftLimit = "OldSoftLimit";
        public static readonly string OldSpecialty1 = "OldSpecialty1";
        public static readonly string OldSpecialty2 = "OldSpecialty2";
        public static readonly string OldSSN = "OldSSN";
        public static readonly string OldState = "OldState";
        public static readonly string OldStorageUrl = "Old Storage Url";
        public static readonly string OldStudyUID = "OldStudyUID";
        public static readonly string OldSubCategoryID = "OldSubCategoryID";
        public static readonly string OldSupportsCommit = "OldSupportsCommit";
        public static readonly string OldTenantFilter = "OldTenantFilter";
        /// <summary>
        /// This value uses "TimeOut" with a capital O, but its partner TimeOutMinutes holds
        /// "TimeoutMinutes". Adding "Old" to the partner's value gives "OldTimeoutMinutes", which
        /// does not equal this string under ordinal comparison.
        /// </summary>
        public static readonly string OldTimeOutMinutes = "OldTimeOutMinutes";
        public static readonly string OldTransferSyntax = "OldTransferSyntax";
        public static readonly string OldType = "OldType";
        public static readonly string OldUserID = "OldUserID";
        public static readonly string OldWorkPhone = "OldWorkPhone";
        public static readonly string OldWorkPhoneExt = "OldWorkPhoneExt";
        public static readonly string OldZip = "OldZip";
        public static readonly string Operation = "Operation";
        public static readonly string OptionName = "OptionName";
        public static readonly string OrderID = "OrderID";
        /// <summary>
        /// The ordering physician's name parts, identifier and NPI go under their own prefixed
        /// keys, separate from FirstName, LastName, MiddleName and NPI. A reader of the plain name
        /// keys does not see these values.
        /// </summary>
        public static readonly string OrderingPhysicianFirstName = "OrderingPhysicianFirstName";
        public static readonly string OrderingPhysicianID = "OrderingPhysicianID";
        public static readonly string OrderingPhysicianLastName = "OrderingPhysicianLastName";
        public static readonly string OrderingPhysicianMiddleName = "OrderingPhysicianMiddleName";
        public static readonly string OrderingPhysicianNPI = "OrderingPhysicianNPI";
        public static readonly string OrderStatus = "OrderStatus";
        public static readonly string OtherInfo = "OtherInfo";
        public static readonly string Package = "Package";
        public static readonly string Password = "Password";
        /// <summary>
        /// Parameter and Parameters differ only by the trailing s and are separate keys; Permission
        /// and Permissions further down split the same way. ParameterUID is a third, unrelated key.
        /// </summary>
        public static readonly string Parameter = "Parameter";
        public static readonly string Parameters = "Parameters";
        public static readonly string ParameterUID = "ParameterUID";
        public static readonly string ParentAnatomicalAreaID = "ParentAnatomicalAreaID";
        public static readonly string Path = "Path";
        public static readonly string PatientComplaint = "PatientComplaint";
        public static readonly string PatientCustomField1 = "PatientCustomField1";
        public static readonly string PatientCustomField2 = "PatientCustomField2";
        public static readonly string PatientCustomField3 = "PatientCustomField3";
        /// <summary>
        /// Four Patient fields hold values without the Patient prefix: PatientFirstName is
        /// "FirstName", PatientFullName is "Name", PatientGroup is "Group" and PatientLastName is
        /// "LastName". These are identical to FirstName, Name, Group and LastName, so whichever
        /// field a caller picks, the written key is the same. PatientName and PatientID keep the
        /// prefix, so "PatientName" and "Name" are different keys.
        /// </summary>
        public static readonly string PatientFirstName = "FirstName";
        public static readonly string PatientFullName = "Name";
        public static readonly string PatientGroup = "Group";
        public static readonly string PatientGroupDescription = "PatientGroupDescription";
        public static readonly string PatientID = "PatientID";
        public static readonly string PatientLastName = "LastName";
        public static readonly string PatientName = "PatientName";
        public static readonly string PatientPhoneNumber = "PatientPhoneNumber";
        public static readonly string PatientResponsible = "PatientResponsible";
        public static readonly string PaymentAmount = "PaymentAmount";
        public static readonly string PaymentDate = "PaymentDate";
        public static readonly string PaymentID = "PaymentID";
        public static readonly string PaymentProviderID = "PaymentProviderID";
        public static readonly string PayorType = "PayorType";
        public static readonly string Permission = "Permission";
        public static readonly string Permissions = "Permissions";
        public static readonly string PersonCustomField1 = "PersonCustomField1";
        public static readonly string PersonCustomField2 = "PersonCustomField2";
        public static readonly string PersonCustomField3 = "PersonCustomField3";
        public static readonly string PersonID = "PersonID";
        public static readonly string PersonName = "PersonName";
        public static readonly string PersonNotes = "PersonNotes";
        public static readonly string Physician = "Physician";
        public static readonly string PhysicianID = "PhysicianID";
        public static readonly string PhysicianReason = "PhysicianReason";
        public static readonly string PID = "PID";
        public static readonly string PlaceOfService = "PlaceOfService";
        public static readonly string PlanID = "PlanID";
        public static readonly string Port = "Port";
        public static readonly string PracticeName = "PracticeName";
        public static readonly string PreferredLanguage = "PreferredLanguage";
        public static readonly string PreparationID = "PreparationID";
        public static readonly string Preparations = "Preparations";
        public static readonly string PrerequisiteID = "PrerequisiteID";
        /// <summary>
        /// Previous-prefixed keys cover email, first and last names, middle initial and two phones,
        /// alongside the Old-prefixed keys used elsewhere. The two prefixes give different strings;
        /// for example, "PreviousHomePhone" and "OldHomePhone" are separate keys. There is no
        /// PreviousWorkPhoneExt, only OldWorkPhoneExt.
        /// </summary>
        public static readonly string PreviousEmailAddress = "PreviousEmailAddress";
        public static readonly string PreviousFirstName = "PreviousFirstName";
        public static readonly string PreviousHomePhone = "PreviousHomePhone";
        public static readonly string PreviousLastName = "PreviousLastName";
        public static readonly string PreviousMI = "PreviousMI";
        public static readonly string PreviousWorkPhone = "PreviousWorkPhone";
        public static readonly string PrimaryKey = "PrimaryKey";
        public static readonly string Priority = "Priority";
        /// <summary>
        /// The short Proc forms and the full Procedure forms are distinct keys: ProcDate differs
        /// from ProcedureDate, ProcID from ProcedureID and ProcStatus from ProcedureStatus. A
        /// reader looking for a procedure's status must check both spellings.
        /// </summary>
        public static readonly string ProcDate = "ProcDate";
        public static readonly string Procedure = "Procedure";
        public static readonly string ProcedureCode = "ProcedureCode";
        public static readonly string ProcedureCodeDescription = "ProcedureCodeDescription";
        public static readonly string ProcedureDate = "ProcedureDate";
        public static readonly string ProcedureDurationAsDouble = "ProcedureDurationAsDouble";
        /// <summary>
        /// ProcedureEndDatetime and ProcedureStartDatetime write "Datetime" with a lower-case t,
        /// while EndDateTime, StartDateTime and ConsultationDateTime use "DateTime". Keys are
        /// case-sensitive, so code that builds these keys must copy each spelling exactly.
        /// </summary>
        public static readonly string ProcedureEndDatetime = "ProcedureEndDatetime";
        public static readonly string ProcedureGroupID = "ProcedureGroupID";
        public static readonly string ProcedureID = "ProcedureID";
        public static readonly string ProcedureName = "ProcedureName";
        public static readonly string ProcedureStartDatetime = "ProcedureStartDatetime";
        public static readonly string ProcedureStatus = "ProcedureStatus";
        public static readonly string ProcessorID = "ProcessorID";
        public static readonly string ProcID = "ProcID";
        public static readonly string ProcStatus = "ProcStatus";
        public static readonly string Product = "Product";
        public static readonly string ProductCodeID = "ProductCodeID";
        /// <summary>
        /// The value differs from the field name in case: the field ends in "Ndc" but the string
        /// ends in "NDC". ProductCodeID and ProductCodeType match their field names exactly.
        /// </summary>
        public static readonly string ProductCodeNdc = "ProductCodeNDC";
        public static readonly string ProductCodeType = "ProductCodeType";
        public static readonly string PropertyName = "PropertyName";
        public static readonly string ProtocolID = "ProtocolID";
        public static readonly string ProviderUID = "ProviderUID";
        public static readonly string Quality = "Quality";
        public static readonly string Quantity = "Quantity";
        /// <summary>
        /// The value joins its two words with a non-breaking space, so "Queried For" typed with an
        /// ordinary space does not match it.
        /// </summary>
        public static readonly string QueriedFor = "Queried\u00A0For";
        public static readonly string QueueRouterContext = "QueueRouterContext";
        public static readonly string RaceCategory = "RaceCategory";
        public static readonly string Radiologist = "Radiologist";
        public static readonly string Reason = "Reason";
        public static readonly string Recipient = "Recipient";
        public static readonly string Reference = "Reference";
        public static readonly string ReferenceID = "ReferenceID";
        public static readonly string ReferenceType = "ReferenceType";
        public static readonly string ReferringPhysicianID = "ReferringPhysicianID";
        public static readonly string RemainingBalance = "RemainingBalance";
        public static readonly string RemovedUsers = "RemovedUsers";
        public static readonly string ReportDestination = "ReportDestination";
        public static readonly string ReportDistMethod1 = "ReportDistMethod1";
        public static readonly string ReportDistMethod2 = "ReportDistMethod2";
        public static readonly string ReportDistMethodStat = "ReportDistMethodStat";
        public static readonly string ReportFormat = "ReportFormat";
        public static readonly string ReportID = "ReportID";
        public static readonly string ReportingPhysicianID = "ReportingPhysicianID";
        public static readonly string ReportingPhysicianName = "ReportingPhysicianName";
        public static readonly string ReportNameFilter = "ReportNameFilter";
        public static readonly string ReportSnapshotID = "ReportSnapshotID";
        public static readonly string ReportState = "ReportState";
        public static readonly string ReportStatus = "ReportStatus";
        public static readonly string ReportType = "ReportType";
        public static readonly string RequestType = "RequestType";
        public static readonly string RequiresCorrection = "RequiresCorrection";
        public static readonly string RequiresPreAuth = "RequiresPreAuth";
        /// <summary>
        /// The value is hyphenated ("Re-Seller") and does not equal ResellerId or OldResellerId
        /// with any suffix removed, so it stands apart from them.
        /// </summary>
        public static readonly string ReSeller = "Re-Seller";
        public static readonly string ResellerId = "ResellerId";
        public static readonly string ResourceID = "ResourceID";
        public static readonly string Resources = "Resources";
        public static readonly string ResourceType = "ResourceType";
        /// <summary>
        /// The three Responsible keys join every word with a non-breaking space. Their Old partners
        /// above keep the same form, with U+00A0 after "Old".
        /// </summary>
        public static readonly string ResponsiblePersonID = "Responsible\u00A0Person\u00A0ID";
        public static readonly string ResponsiblePersonName = "Responsible\u00A0Person\u00A0Name";
        public static readonly string ResponsibleRelationToPatient = "Responsible\u00A0Relation\u00A0To\u00A0Patient";
        public static readonly string Result = "Result";
        public static readonly string ResultCode = "ResultCode";
        public static readonly string Revision = "Revision";
        public static readonly string RoleName = "RoleName";
        public static readonly string RouteRelated = "RouteRelated";
        public static readonly string RouterEventMessage = "RouterEventMessage";
        /// <summary>
        /// The value is "RuleID" and does not contain "Route", so a search for "RouteRuleID" finds
        /// nothing. RuleSetID and RuleSetName below are separate keys and do not collide with it.
        /// </summary>
        public static readonly string RouteRuleID = "RuleID";
        public static readonly string RoutingZone = "RoutingZone";
        public static readonly string RTFFile = "RTFFile";
        public static readonly string RuleSetID = "RuleSetID";
        public static readonly string RuleSetName = "RuleSetName";
        public static readonly string Scope = "Scope";
        public static readonly string Score = "Score";
        public static readonly string SecondaryKey = "SecondaryKey";
        public static readonly string SegmentName = "SegmentName";
        public static readonly string SendingApplication = "SendingApplication";
        public static readonly string SendingFacility = "SendingFacility";
        public static readonly string SentDate = "SentDate";
        public static readonly string SeriesID = "SeriesID";
        public static readonly string SeriesUID = "SeriesUID";
        public static readonly string ServerDatasetVersion = "ServerDatasetVersion";
        public static readonly string Service = "Service";
        public static readonly string ServiceCode = "ServiceCode";
        public static readonly string ServiceCodeDescription = "ServiceCodeDescription";
        public static readonly string ServiceCodeID = "ServiceCodeID";
        public static readonly string ServiceLineID = "ServiceLineID";
        public static readonly string SessionID = "SessionID";
        /// <summary>
        /// SessionTimeOut pairs with NewSessionTimeOut and OldSessionTimeOut, all spelled
        /// "TimeOut". It is unrelated to TimeOutMinutes, whose value is spelled "Timeout".
        /// </summary>
        public static readonly string SessionTimeOut = "SessionTimeOut";
        public static readonly string Severity = "Severity";
        public static readonly string SignatureImage = "SignatureImage";
        public static readonly string SignedDate = "SignedDate";
        public static readonly string SigningPhysicianID = "SigningPhysicianID";
        public static readonly string Site = "Site";
        public static readonly string SiteCode = "SiteCode";
        public static readonly string SiteIdentifier = "SiteIdentifier";
        public static readonly string SnapshotID = "SnapshotID";
        public static readonly string SoftLimit = "SoftLimit";
        public static readonly string SourceImageCount = "SourceImageCount";
        /// <summary>
        /// Specialty1 and Specialty2 form a two-slot series starting at 1, each with an Old partner
        /// (OldSpecialty1 and OldSpecialty2).
        /// </summary>
        public static readonly string Specialty1 = "Specialty1";
        public static readonly string Specialty2 = "Specialty2";
        public static readonly string SplitMultiframeSetting = "SplitMultiframeSetting";
        public static readonly string SSN = "SSN";
        public static readonly string StandardProcedureID = "StandardProcedureID";
        public static readonly string StandardProcedures = "StandardProcedures";
        public static readonly string Start = "Start";
        public static readonly string StartDateTime = "StartDateTime";
        public static readonly string StartStep = "StartStep";
        public static readonly string State = "State";
        public static readonly string StatementData = "StatementData";
        public static readonly string StatementID = "StatementID";
        public static readonly string StatementNotes = "StatementNotes";
        public static readonly string StatementStatus = "StatementStatus";
        public static readonly string StateNumber = "StateNumber";
        public static readonly string Status = "Status";
        public static readonly string StatusChangeReason = "StatusChangeReason";
        public static readonly string StatusChangeReasonID = "StatusChangeReasonID";
        public static readonly string StatusCount = "StatusCount";
        /// <summary>
        /// The value joins its words with a non-breaking space, while StepNumber on the next line
        /// has no separator. The two step keys therefore do not share a spelling pattern, and a
        /// search for "Step Description" with an ordinary space misses it.
        /// </summary>
        public static readonly string StepDescription = "Step\u00A0Description";
        public static readonly string StepNumber = "StepNumber";
        public static readonly string Stop = "Stop";
        public static readonly string StorageID = "StorageID";
        public static readonly string StorageLocation = "StorageLocation";
        public static readonly string StoreName = "StoreName";
        public static readonly string StructureID = "StructureID";
        public static readonly string StudyDate = "StudyDate";
        public static readonly string StudyFacilityName = "StudyFacilityName";
        public static readonly string StudyUID = "StudyUID";
        public static readonly string SubCategoryID = "SubCategoryID";
        public static readonly string SubmissionDate = "SubmissionDate";
        public static readonly string SubmittalStatus = "SubmittalStatus";
        public static readonly string SupportsCommit = "SupportsCommit";
        public static readonly string SystemID = "SystemID";
        public static readonly string TableDescription = "TableDescription";
        /// <summary>
        /// Tag and TagNumber are plain keys, separate from DicomTag and OldDicomTag above.
        /// </summary>
        public static readonly string Tag = "Tag";
        public static readonly string TagNumber = "TagNumber";
        public static readonly string TemplateID = "TemplateID";
        public static readonly string TemplateOrderID = "TemplateOrderID";
        public static readonly string TenantFilter = "TenantFilter";
        public static readonly string TextNumber = "TextNumber";
        /// <summary>
        /// The value spells "Timeout" with a lower-case o, while the field name and its partner
        /// OldTimeOutMinutes use "TimeOut". Code that builds the key from the field name, or from
        /// the partner's value, gets a string that does not match this one.
        /// </summary>
        public static readonly string TimeOutMinutes = "TimeoutMinutes";
        public static readonly string TotalDLP = "TotalDLP";
        public static readonly string TransactionDate = "TransactionDate";
        public static readonly string TransactionUID = "TransactionUID";
        public static readonly string TranscribedByID = "TranscribedByID";
        public static readonly string TranscribedDate = "TranscribedDate";
        public static readonly string TransferSyntax = "TransferSyntax";
        public static readonly string TransmissionDate = "TransmissionDate";
        public static readonly string Type = "Type";
        public static readonly string Units = "Units";
        public static readonly string UnitType = "UnitType";
        /// <summary>
        /// User, UserID and UserName are three separate keys, and only UserID has an Old partner
        /// (OldUserID). AssignedUserName, AuditAsUserName and IndirectUserName are further distinct
        /// user-name keys.
        /// </summary>
        public static readonly string User = "User";
        public static readonly string UserID = "UserID";
        public static readonly string UserName = "UserName";
        public static readonly string Value = "Value";
        public static readonly string Version = "Version";
        public static readonly string VisitNumber = "VisitNumber";
        public static readonly string VolumeID = "VolumeID";
        /// <summary>
        /// WorkPhone and WorkPhoneExt each have an Old partner (OldWorkPhone and OldWorkPhoneExt).
        /// Only WorkPhone also has a Previous form (PreviousWorkPhone).
        /// </summary>
        public static readonly string WorkPhone = "WorkPhone";
        public static readonly string WorkPhoneExt = "WorkPhoneExt";
        /// <summary>
        /// Zip ends the list and pairs with OldZip. Like most keys here, its value is spelled
        /// exactly as the field name, so the identifier and the logged key read the same.
        /// </summary>
        public static readonly string Zip = "Zip";
    }
}

/*
 * Serializable department record holding an ID, name, description, enabled flag, and its medical
 * group's ID and name. IsReference=true means an instance referenced several times in one graph is
 * written once and restored as one shared object. The Order values fix the element order from
 * DepartmentID to Enabled.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    /// <summary>
    /// This class represents Department.
    /// </summary>
    [Serializable]
    [DataContract(IsReference=true)]
    public class Department
    {
        #region Constructors

        public Department()
        {
            Initialize();
        }

        #endregion

        #region Public Properties

		[DataMember(Order=1)]
		public int DepartmentID {
			get { return _DepartmentID; }
			// Each setter assigns only when the value differs, and nothing else happens on a
			// change.
			set {
				if (_DepartmentID != value) 
				{
					_DepartmentID = value;
				}
			}
		}

		[DataMember(Order=2)]
		public string DepartmentName {
			get { return _DepartmentName; }
			set {
				if (_DepartmentName != value) 
				{
					_DepartmentName = value;
				}
			}
		}

		[DataMember(Order=3)]
		public string Description {
			get { return _Description; }
			set {
				if (_Description != value) 
				{
					_Description = value;
				}
			}
		}

		[DataMember(Order=4)]
		public int MedicalGroupID {
			get { return _MedicalGroupID; }
			set {
				if (_MedicalGroupID != value) 
				{
					_MedicalGroupID = value;
				}
			}
		}

		[DataMember(Order=5)]
		public string MedicalGroupName {
			get { return _MedicalGroupName; }
			set {
				if (_MedicalGroupName != value) 
				{
					_MedicalGroupName = value;
				}
			}
		}

		[DataMember(Order=6)]
		public bool Enabled {
			get { return _Enabled; }
			set {
				if (_Enabled != value) 
				{
					_Enabled = value;
				}
			}
		}

        #endregion
        #region Private Variables

        private int _DepartmentID;
        private string _DepartmentName;
        private string _Description;
        private int _MedicalGroupID;
        private string _MedicalGroupName;
        private bool _Enabled;

        #endregion

        #region Private Methods

        private void Initialize()
        {

        }

        /// <summary>
        /// DataContractSerializer does not run constructors, so this hook runs Initialize for
        /// deserialized instances just as the constructor does for new ones.
        /// </summary>
        [OnDeserializing]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public void OnDeserializing(StreamingContext context)
        {
            Initialize();
        }

        #endregion
    }
}

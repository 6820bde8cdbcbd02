using System;

namespace Meltavex.Security
{
    /// <summary>
    /// Represents license data to be passed to a license validator.
    /// </summary>
    [Serializable]
    public class LicenseUsage
    {
        #region Members

        /// <summary>
        /// Product name
        /// </summary>
        private string _productName;

        /// <summary>
        /// Role name
        /// </summary>
        private string _roleName;

        /// <summary>
        /// Average usage count
        /// </summary>
        private int _averageOver;
        
        /// <summary>
        /// The peak usage for this duration
        /// </summary>
        private int _peakUsage;

        /// <summary>
        /// The soft limit for licensing
        /// </summary>
        private int _softLimit;

        /// <summary>
        /// Date and time of the usage information
        /// </summary>
        private DateTime _reportDate;

        /// <summary>
        /// Unique identifier for the site
        /// </summary>
        public Guid SiteUID;

        /// <summary>
        /// Unique identifier of the virtual machine if it is virtualized
        /// </summary>
        public string MachineSID;

        /// <summary>
        /// Period over which average session count is measured
        /// </summary>
        public TimeSpan DurationOver;

        #endregion

        #region Accessors

        /// <summary>
        /// Product name
        /// </summary>
        public string ProductName
        {
            get
            {
                return _productName;
            }
            // Null and empty are rejected, but a whitespace-only name is accepted.
            set
            {
                // Product name may not be null or empty

                if (string.IsNullOrEmpty(value))
                    throw new ArgumentNullException("The product name is required.");

                _productName = value;
            }
        }

        /// <summary>
        /// Role name
        /// </summary>
        public string RoleName
        {
            get
            {
                return _roleName;
            }
            // Null and empty are rejected, but a whitespace-only name is accepted.
            set
            {
                // Role name may not be null or empty

                if (string.IsNullOrEmpty(value))
                    throw new ArgumentNullException("The role is required.");

                _roleName = value;
            }
        }

        /// <summary>
        /// Average session usage count
        /// </summary>
        public int AverageOver
        {
            get
            {
                return _averageOver;
            }
            // Zero is accepted; only negative values throw.
            set
            {
                // Session count must be greater than or equal to zero.

                if (value < 0)
                    throw new ArgumentOutOfRangeException("The average over count must be greater than or equal to zero.");

                _averageOver = value;

            }
        }

        public int PeakUsage
        {
            get
            {
                return _peakUsage;
            }
            // Zero is accepted; only negative values throw.
            set
            {
                // Peak Usage must be greater than or equal to zero.

                if (value < 0)
                    throw new ArgumentOutOfRangeException("The peak usage must be greater than or equal to zero.");

                _peakUsage = value;
            }
        }

        public int SoftLimit
        {
            get
            {
                return _softLimit;
            }
            // -1 is accepted; only values below -1 throw.
            set
            {
                // Soft Limit must be greater than or equal to -1.

                if (value < -1)
                    throw new ArgumentOutOfRangeException("The soft limit must be greater than or equal to zero.");

                _softLimit = value;
            }
        }

        /// <summary>
        /// Measurement date/time in UTC
        /// </summary>
        public DateTime ReportDate
        {
            get
            {
                return _reportDate;
            }
            // Only the year is checked, so any date from 1 January 2000 on passes, whatever its
            // Kind.
            set
            {
                // A report date cannot precede 2000

                if (value.Year < 2000)
                    throw new ArgumentOutOfRangeException("The report date is invalid.");

                _reportDate = value;
            }
        }

        #endregion

        #region Constructors
        /// <summary>
        /// No setter runs here: ProductName and RoleName stay null and ReportDate stays at year 1,
        /// which the setter itself would refuse.
        /// </summary>
        public LicenseUsage()
        {}
        
        /// <summary>
        /// Every checked value goes through its property, so the first invalid argument, in
        /// assignment order, decides which exception is thrown.
        /// </summary>
        public LicenseUsage(Guid siteUID, string machineSID, string productName, string roleName, DateTime reportDate, int averageOver, TimeSpan durationOver, int peakUsage, int softLimit)
        {
            // SiteUID, MachineSID and DurationOver are plain fields and take any value, including
            // null or a negative span.
            SiteUID       = siteUID;
            MachineSID    = machineSID;
            ProductName   = productName;
            RoleName      = roleName;
            ReportDate    = reportDate;
            AverageOver   = averageOver;
            DurationOver  = durationOver;
            PeakUsage     = peakUsage;
            SoftLimit     = softLimit;
        }

        #endregion
    }
}

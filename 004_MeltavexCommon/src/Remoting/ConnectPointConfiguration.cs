/*
 * Holds connect-point settings as public string fields, one per product, plus a nested
 * address-and-port pair; both types are serializable, so instances can be written out and read
 * back whole.
 */
using System;
using System.Data.SqlClient;

namespace Meltavex.Common.Remoting
{
    [Serializable]
    public class ConnectPointConfiguration
    {
        public string SiteManagementPoints;
        public string NovaPACSPoints;
        public string NovaRISPoints;
        public string ObjectStorePoints;
        public string DatabasePoints;
        public ConnectPointConfiguration()
        {
        }

        /// <summary>
        /// Address and port of one connect point, in serializable form.
        /// </summary>
        [Serializable]
        public class ConnectPointInfo
        {
            public string Address;
            public int Port;
        }
    }
}

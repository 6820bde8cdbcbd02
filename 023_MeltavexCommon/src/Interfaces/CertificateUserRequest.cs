/*
 * Request data that names a user by name and domain and carries certificate bytes and an
 * UnlinkCertificate flag; because it derives from TelbevexRequest, it can be sent wherever a base
 * request is expected.
 */
using System;

namespace Meltavex.Common.Interfaces
{
    [Serializable]
    public class CertificateUserRequest : TelbevexRequest
    {
        private string _userName;
        private string _domain;
        /// <summary>
        /// Stores the caller's array reference as given, so later changes to that array show
        /// through here.
        /// </summary>
        private byte[] _certificate;
        private bool _unlinkCertificate;

        public CertificateUserRequest(string userName, string domain, byte[] certificate)
        {
            UserName = userName;
            Domain = domain;
            Certificate = certificate;
        }

        public CertificateUserRequest(string userName, string domain, byte[] certificate, bool unlink)
            : this(userName, domain, certificate)
        {
            UnlinkCertificate = unlink;
        }

        public CertificateUserRequest()
        {

        }

        public string UserName
        {
            get { return _userName; }
            set { _userName= value; }
        }

        public string Domain
        {
            get { return _domain; }
            set { _domain = value; }
        }

        public byte[] Certificate
        {
            get { return _certificate; }
            set { _certificate = value; }
        }

        public bool UnlinkCertificate
        {
            get { return _unlinkCertificate; }
            set { _unlinkCertificate = value; }
        }
    }
}

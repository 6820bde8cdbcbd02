/*
 * Provides a client-side transparent proxy for interface T that sends each call to a remote secure
 * remoting service in signed and encrypted form. Invoke tags the call message with the service
 * name and serializes it. It then signs it with the signing certificates, encrypts it for the
 * recipient certificates, and passes the bytes with a fresh message ID to the remote unwrapper.
 * The reply is decrypted, its signature is checked, and it is deserialized into the message the
 * proxy returns. Both constructors end with VerifyPreConditions, so a proxy without usable
 * managers never gets built.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Meltavex.Remote.Client;
using Meltavex.Utilities;
using Meltavex.Utilities.Cryptography;
using Meltavex.Utilities.Extensions;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Remoting.Messaging;
using System.Diagnostics;

namespace Meltavex.Security
{
    public class SecureProxy<T> : RealProxy
    {
        readonly String _serviceName;
        readonly ConnectPoint _connectPoint;
        readonly ISigningCertificateManager _signingCertificateManager;
        readonly IEncryptionCertificateManager _encryptionCertificateManager;

        public SecureProxy(String serviceName, String address, int port, ICertificateManager certificateManager)
            : base(typeof(T))
        {
            _serviceName = serviceName;
            _connectPoint = new ConnectPoint(address, port);

            // This check runs before the composite manager's properties are read, so a null
            // argument gives an ArgumentNullException rather than failing on the property access.
            if (certificateManager == null)
                throw new ArgumentNullException("certificateManager");

            _signingCertificateManager = certificateManager.SigningCertificateManager;
            _encryptionCertificateManager = certificateManager.EncryptionCertificateManager;

            VerifyPreConditions();
        }

        public SecureProxy(String serviceName, String address, int port, ISigningCertificateManager signingCertificateManager, IEncryptionCertificateManager encryptionCertificateManager)
            : base(typeof(T))
        {
            _serviceName = serviceName;
            _connectPoint = new ConnectPoint(address, port);

            _signingCertificateManager = signingCertificateManager;
            _encryptionCertificateManager = encryptionCertificateManager;

            VerifyPreConditions();
        }

        private void VerifyPreConditions()
        {
            if (_signingCertificateManager == null)
                throw new NullReferenceException("A signing certificate manager is required");

            if (_encryptionCertificateManager == null)
                throw new NullReferenceException("An encryption certificate manager is required");

            // Fails at construction rather than at the first call when there is no certificate to
            // encrypt for.
            if (!_encryptionCertificateManager.HasEncryptionCertificates())
                throw new NotSupportedException("No encryption certificates are available in the provided certificate manager");
        }

        public override IMessage Invoke(IMessage msg)
        {
            // assign service name for service factory
            msg.Properties["__Service"] = _serviceName;

            Type messageType = msg.GetType();
            Byte[] buffer = null;

            // A message type that isn't serializable leaves the buffer null, and null is what gets
            // signed and encrypted.
            if (messageType.IsSerializable)
                buffer = SecureRemotingHelper.ToBinary(msg);

            _encryptionCertificateManager.ExcludeRecoveryCertificate = true;

            var encryptedBytes = CryptoHelper.SignAndEncryptWithKey(buffer, _signingCertificateManager, _encryptionCertificateManager);

            // Adds the recipient certificates to the signing manager's trusted list, which
            // DecryptAndVerifyWithKey later uses to check the reply's signature.
            if (_encryptionCertificateManager.HasEncryptionCertificates())
                _signingCertificateManager.AddInstanceTrustedCertificates(_encryptionCertificateManager.GetEncryptionCertificates());

            // get remote interface to unwrapper
            ISecureRemotingHelper unwrapper = RemotingHelper.GetRemoteObject<ISecureRemotingHelper>
                                                        ("SecureRemotingService", _connectPoint);

            byte[] encryptedBytesBuffer = encryptedBytes.ToStream().StreamToBytes();
            string encodedEncryptedBytesBuffer = Convert.ToBase64String(encryptedBytesBuffer);
            // A new ID for each call lets the receiving side reject a repeated machine and ID pair
            // as a replay.
            Guid uniqueDataID = Guid.NewGuid();
            Trace.WriteLine(String.Format("Secure Proxy Data ID:{2}: Raw Data Length: {0:N0} ({1})",
                encryptedBytesBuffer.Length, encodedEncryptedBytesBuffer, uniqueDataID));
            var encryptedResult = unwrapper.Execute(encryptedBytesBuffer, SecureRemotingHelper.MachineIdentifier ?? String.Empty, uniqueDataID);

            return SecureRemotingHelper.FromBinary(CryptoHelper.DecryptAndVerifyWithKey(encryptedResult.ToStream().StreamToBytes(), _encryptionCertificateManager, _signingCertificateManager)) as IMessage;
        }
    }
}

/*
 * Handles secure remoting on both ends. GetRemoteObject builds a SecureProxy and returns its
 * transparent proxy. The service side refuses a repeated machine and message ID pair, decrypts the
 * call, checks the caller's signature and runs the call by reflection on a class found in the
 * given assembly. The result or exception is wrapped in a ReturnMessage, then serialized, signed
 * and encrypted for the caller's certificate.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.ServiceModel;
using System.Diagnostics;
using System.Security;
using System.ServiceModel.Description;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization.Formatters.Binary;
using Meltavex.Common.Remoting;
using Meltavex.Utilities.Cryptography;

namespace Meltavex.Security
{
    /// <summary>
    /// PerCall gives each service call its own instance. The replay record is static, so all
    /// instances share it.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class SecureRemotingHelper : ISecureRemotingHelper
    {
        /// <summary>
        /// Keys are the machine identifier and message ID pairs already run, and only their
        /// presence matters. The class removes no entries, so a pair stays refused for the life of
        /// the process.
        /// </summary>
        private static readonly ConcurrentDictionary<Tuple<String, Guid>, Boolean> _ExecutedMessages = new ConcurrentDictionary<Tuple<String, Guid>, Boolean>();

        private static String _MachineIdentifier = null;
        public static String MachineIdentifier 
        { 
            get
            {
                // Never returns null: an unset identifier reads as an empty string.
                return _MachineIdentifier ?? String.Empty;
            }

            set
            {
                _MachineIdentifier = value;
            }
        }

        public static TRequestedInterface GetRemoteObject<TRequestedInterface>(String serviceName, ConnectPoint connectPoint, ICertificateManager certificateManager)
        {
            // Uses the caller's certificate manager as given. SecureProxy throws if it is null or
            // has no encryption certificates.
            SecureProxy<TRequestedInterface> proxy = new SecureProxy<TRequestedInterface>(serviceName, connectPoint.Address, connectPoint.Port, certificateManager);
            return (TRequestedInterface)proxy.GetTransparentProxy();
        }

        public static TRequestedInterface GetRemoteObject<TRequestedInterface>(String serviceName, ConnectPoint connectPoint, CertificateFilter recipientCertificateFilter)
        {
            // Builds a default signing manager and an encryption manager limited to the recipient
            // certificates the filter selects.
            ISigningCertificateManager signingCertificateManager = new SigningCertificateManager();
            IEncryptionCertificateManager encryptionCertificateManager = new EncryptionCertificateManager(recipientCertificateFilter);
     
            SecureProxy<TRequestedInterface> proxy = new SecureProxy<TRequestedInterface>(serviceName, connectPoint.Address,
                                                                                          connectPoint.Port, signingCertificateManager,
                                                                                          encryptionCertificateManager);
            return (TRequestedInterface)proxy.GetTransparentProxy();
        }


        public static TRequestedInterface GetRemoteObject<TRequestedInterface>(String serviceName, String address, int port, CertificateFilter recipientCertificateFilter)
        {
            ISigningCertificateManager signingCertificateManager = new SigningCertificateManager();
            IEncryptionCertificateManager encryptionCertificateManager = new EncryptionCertificateManager(recipientCertificateFilter);

            SecureProxy<TRequestedInterface> proxy = new SecureProxy<TRequestedInterface>(serviceName, address,
                                                                                          port, signingCertificateManager,
                                                                                          encryptionCertificateManager);
            return (TRequestedInterface)proxy.GetTransparentProxy();
        }

        public EncryptedBytes Execute(byte[] encryptedData, string machineIdentifier, Guid messageIdentifier)
        {
            // TryAdd is atomic, so of two concurrent calls with the same pair only one proceeds.
            // The other, and any later repeat, gets a SecurityException before anything is
            // decrypted.
            if (!_ExecutedMessages.TryAdd(Tuple.Create(machineIdentifier, messageIdentifier), true))
                throw new SecurityException(String.Format("The message {0} from machine '{1}' is a repeat.", messageIdentifier, machineIdentifier));

            return Execute(encryptedData);
        }

        /// <summary>
        /// Decrypts the call with this user's certificates and verifies the caller's signature against the trusted
        /// certificates; the result is signed with this user's certificate and encrypted for the caller's certificate.
        /// </summary>
        public EncryptedBytes Execute(byte[] encryptedData)
        {
            var signingCertificateManager = new SigningCertificateManager();
            byte[] signedData = CryptoHelper.Decrypt(encryptedData, new EncryptionCertificateManager());
            byte[] data;

            // Validation fills data with the payload only when the signature checks out against
            // the trusted certificates; otherwise nothing is run.
            if (!SignedBytes.Validate(new MemoryStream(signedData), out data, signingCertificateManager))
                throw new SecurityException("The signature could not be validated.");

            // The signer's thumbprint selects the caller's certificate, which becomes the
            // recipient of the reply. The service class is looked up in this class's own assembly.
            var caller = signingCertificateManager.GetVerificationCertificate(SignedBytes.ToSignedBytes(signedData).Thumbprint);
            return Execute(typeof(SecureRemotingHelper).Assembly, data, new CertificateManager
            {
                SigningCertificateManager = signingCertificateManager,
                EncryptionCertificateManager = new SpecialEncryptionCertificateManager(caller)
            });
        }

        /// <summary>
        /// Execute a remote call
        /// </summary>
        public static EncryptedBytes Execute(Assembly assembly, byte[] data, ICertificateManager certificateManager = null, string publicKey = null)
        {
            // Declared outside the try so the catch can tie an exception reply to the call. It
            // stays null if the data never deserialized into a method call message.
            IMethodCallMessage callMessage = null;
            ReturnMessage rm = null;

            try
            {
                // deserialize the call
                IMessage imsg = FromBinary(data) as IMessage;
                callMessage = imsg as IMethodCallMessage;
                // The properties give the interface type name, which Type.GetType must resolve,
                // the service class name set by SecureProxy, the method name and the argument
                // array.
                String messageTypeName = imsg.Properties["__TypeName"].ToString();
                Type messageType = Type.GetType(messageTypeName);

                // get the service name for factory
                String messageService = imsg.Properties["__Service"].ToString();

                // get the message name (i.e. method name)
                String messageName = imsg.Properties["__MethodName"].ToString();

                // get the parameters
                Object[] messageArgs = (Object[])imsg.Properties["__Args"];

                Trace.WriteLine(String.Format("({3}) Processing secure remoting call with the type:{0}\tService:{1}\tMethod:{2}",
                        messageTypeName, messageService, messageName, Thread.CurrentThread.ManagedThreadId));
                // invoke
                rm = new ReturnMessage(
                        Execute(assembly, messageType, messageService, messageName, messageArgs),
                        null, 0, null, callMessage);
            }
            catch (Exception ex)
            {
                // Any failure, from deserializing to the invoked method, goes back as an exception
                // ReturnMessage instead of escaping. An exception thrown by the target method
                // arrives wrapped in TargetInvocationException by reflection.
                Trace.WriteLine(String.Format("({0}) The processing of the secure remoting call resulted in an exception.", Thread.CurrentThread.ManagedThreadId));
                // capture exception
                rm = new ReturnMessage(ex, callMessage);
            }

            // send back response
            byte[] encodedBytes = ToBinary(rm);
            int bufferCount = 0;

            if (encodedBytes != null)
                bufferCount = encodedBytes.Length;

            Trace.WriteLine(String.Format("({0}) The secure remoting call was successfully processed and the unencrypted result is {1} bytes long.", Thread.CurrentThread.ManagedThreadId, bufferCount));
            return CryptoHelper.SignAndEncryptWithKey(encodedBytes, certificateManager, publicKey);
        }

        /// <summary>
        /// The class must implement an interface with the same simple name as the message's
        /// interface and must have the service name as its class name. The first match in GetTypes
        /// order wins. Example: service "AuthenticationService" with interface IAuthentication
        /// picks class AuthenticationService only if that class implements an interface named
        /// IAuthentication.
        /// </summary>
        static Object Execute(Assembly assembly, Type interfaceType, String serviceType, String methodName, Object[] parameters = null)
        {
            // get the first type in the assembly that is of the specified base type
            Type serviceLayerType = assembly.GetTypes().FirstOrDefault(m => m.IsClass && 
                                                                       (m.GetInterface(interfaceType.Name) != null) && 
                                                                       (m.Name == serviceType));

            if (serviceLayerType == null)
                throw new InvalidOperationException(String.Format("A class implementing interface {0} was not found. Unable to execute secure remoting call", interfaceType.Name));

            // get the type of the method to invoke
            MethodInfo method = interfaceType.GetMethod(methodName);

            // The method is resolved on the interface by name alone, so an overloaded name makes
            // GetMethod throw AmbiguousMatchException.
            if (method == null)
                throw new InvalidOperationException(String.Format("A method {0} was not found on type {1}. Unable to execute secure remoting call", methodName, serviceLayerType.Name));

            // create the instance of class to invoke the method on
            Object instance = Activator.CreateInstance(serviceLayerType);

            // A new instance is made from the parameterless constructor for each call. Invoking
            // the interface's MethodInfo on it dispatches to the class's implementation.
            return method.Invoke(instance, parameters);
        }

        // Remoting messages travel in BinaryFormatter form: the Serialize extension writes JSON, which cannot build them again
        internal static byte[] ToBinary(Object graph)
        {
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, graph);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Reverses ToBinary. A result that isn't a message makes the property reads in Execute
        /// throw, so the call is answered with an exception.
        /// </summary>
        internal static Object FromBinary(byte[] data)
        {
            using (var stream = new MemoryStream(data))
                return new BinaryFormatter().Deserialize(stream);
        }

        /// <summary>
        /// Pairs the two managers used to sign and encrypt the reply.
        /// </summary>
        class CertificateManager : ICertificateManager
        {
            public ISigningCertificateManager SigningCertificateManager { get; set; }
            public IEncryptionCertificateManager EncryptionCertificateManager { get; set; }
        }
    }
}

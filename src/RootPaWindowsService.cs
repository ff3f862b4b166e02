using System;

using System.ServiceModel;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;

using System.Security.AccessControl;

using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceModel.Security;


namespace RootPaApp
{
    /// <summary>
    /// RootPaWindowsService class
    /// Windows class for hosting the Windows Service
    /// Also handles the installation of all needed certificates
    /// </summary>
    class RootPaWindowsService : System.ServiceProcess.ServiceBase
    {
        public ServiceHost serviceHost = null;

        /// <summary>
        /// RootPaWindowsService class 
        /// default constructor. Sets the service name as the filename of the binary
        /// </summary>
        public RootPaWindowsService()
        {
            // Name the Windows Service
            ServiceName = "tbaseprovisioning";
        }

        /// <summary>
        /// main function
        /// </summary>
        public static void Main()
        {
            System.ServiceProcess.ServiceBase.Run(new RootPaWindowsService());
        }

        /// <summary>
        /// OnStart() entry function for windows service.
        /// Performs all neccisary start up and instalation functions
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            if (serviceHost != null)
            {
                serviceHost.Close();
            }

            Log.d("----------INSTALATION-----------");
            
            bool CertFound = false;
            //
            // Add the Encoded Cert.
            // 
            EncodedCert encodedCert = new EncodedCert();
            byte[] certraw = encodedCert.getCertificate();
            // MachineKeySet with PersistKeySet stores the private key in the machine key store and
            // keeps it after this object is released, so the certificate added below stays usable.
            X509Certificate2 cert = new X509Certificate2(certraw, (string)null,
                X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);

            Log.d("Certificate has private key: " + cert.HasPrivateKey);

            // Open and get the Trusted People Store
            X509Store storeTP = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine);
            storeTP.Open(OpenFlags.ReadWrite);
            X509Certificate2Collection certs = storeTP.Certificates;

            // Check if the certificate exist already and make the variable for testing
            for (int i = 0; i < certs.Count; i++)
            {
                // Equals compares issuer and serial number, so a copy with the same identity
                // already in the store counts as found and is not added twice.
                if (certs[i].Equals(cert))
                {
                    CertFound = true;
                }
            }

            // Check if the certificate was found
            if (CertFound == false)
            {
                Log.d("Installing RootPA Certificate");

                // Certificate was not found need to add it to the store
                storeTP.Add(cert);
            }
            else
            {
                Log.d("Certificate already exists");
            }


            //
            //give the service's own account read privilege to this certificate
            //
            RSACryptoServiceProvider pvk = cert.PrivateKey as RSACryptoServiceProvider;
            // When there is no private key, or it is not an RSACryptoServiceProvider, pvk is null
            // and the access rule step is skipped.
            if (pvk != null && pvk.CspKeyContainerInfo.CryptoKeySecurity != null)
            {
                CspParameters param = new CspParameters(
                                           pvk.CspKeyContainerInfo.ProviderType,
                                           pvk.CspKeyContainerInfo.ProviderName,
                                           pvk.CspKeyContainerInfo.KeyContainerName)
                {
                    Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey,
                    CryptoKeySecurity = pvk.CspKeyContainerInfo.CryptoKeySecurity
                };
                // Grants read on the key container to the account this service runs as, which the
                // installer sets to LocalSystem.
                param.CryptoKeySecurity.AddAccessRule(new CryptoKeyAccessRule(WindowsIdentity.GetCurrent().User,
                                           CryptoKeyRights.GenericRead, AccessControlType.Allow));
                // Creating a provider with UseExistingKey and CryptoKeySecurity set writes the new
                // rule to the existing key container. The empty block only disposes the provider.
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(param))
                {
                }
            }

            Log.d("----------INSTALATION-----------");
            Log.d("Starting Session");
            // ServiceHost takes its endpoints for RootPAService from the application's
            // configuration. Opening it last means the certificate and key access are already in
            // place.
            serviceHost = new ServiceHost(typeof(RootPAService));
            serviceHost.Open();
        }

        /// <summary>
        /// OnStop() entry function for windows service.
        /// </summary>
        protected override void OnStop()
        {
            if (serviceHost != null)
            {
                serviceHost.Close();
                // Reset to null so a later OnStart does not close this host again.
                serviceHost = null;
            }
        }
    }


    /// <summary>
    /// Project Installer class
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller process;
        private ServiceInstaller service;

        public ProjectInstaller()
        {
            process = new ServiceProcessInstaller();
            process.Account = ServiceAccount.LocalSystem;
            service = new ServiceInstaller();
            // Must equal the ServiceName set in the RootPaWindowsService constructor, or the
            // installed service and the running one carry different names.
            service.ServiceName = "tbaseprovisioning";
            Installers.Add(process);
            Installers.Add(service);
        }
    }
}

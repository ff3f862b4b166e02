/*
 * Checks what the running service does at start: a certificate with subject RootPA in the
 * machine's TrustedPeople store, answers to empty and filled SE addresses, and that the installer
 * tool runs its project installer.
 */
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace RootPaApp.Tests
{
    [Collection("service")]
    public class ServiceTests
    {
        private readonly RunningService service;

        public ServiceTests(RunningService service)
        {
            this.service = service;
        }

        [Fact]
        public void StartInstallsCertificateAndAnswers()
        {
            var store = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            Assert.NotEmpty(store.Certificates.Find(X509FindType.FindBySubjectName, "RootPA", false));
            store.Close();

            using (var client = new Client())
            {
                // An empty SE address is refused as an illegal argument.
                Assert.Equal(CommandResult.ROOTPA_ERROR_ILLEGAL_ARGUMENT, client.Service.SetSEaddress("").result);
            }
        }

        [Fact]
        public void SetSEaddressAnswersOk()
        {
            using (var client = new Client())
            {
                Assert.Equal(CommandResult.ROOTPA_OK, client.Service.SetSEaddress("https://localhost:8443/").result);
            }
        }

        [Fact]
        public void InstallerRunsProjectInstaller()
        {
            // Run works in the service's folder, so installutil finds RootPaApp.exe there and must
            // exit with 0.
            string output = service.Run("mono", "/usr/lib/mono/4.5/installutil.exe RootPaApp.exe");
            Assert.Contains("OnAfterInstall", output);
        }
    }
}

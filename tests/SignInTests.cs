/*
 * Checks that the UserName and Password headers decide what a caller may do. Calls with bad
 * credentials fault before the operation runs, the Standard distributor is denied developer and
 * OEM jobs, DEV installs trustlets and keys, and OEM unregisters the root container. Each test
 * uses its own spid because SP containers persist in the shared service.
 */
using System.Linq;
using System.ServiceModel;
using Xunit;

namespace RootPaApp.Tests
{
    [Collection("service")]
    public class SignInTests
    {
        /// <summary>
        /// A 16-byte uuid holding 1 to 16; a 15-byte one is refused below.
        /// </summary>
        private static readonly byte[] Uuid = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();

        /// <summary>
        /// Provisions with the default Standard client and waits for the library's thread to exit,
        /// so the SP container exists before the DEV or OEM client uses it.
        /// </summary>
        private static void Provision(uint spid)
        {
            using (var client = new Client())
            {
                Assert.Equal(CommandResult.ROOTPA_OK, client.Service.doProvisioning(spid).result);
                client.WaitForExit();
            }
        }

        [Fact]
        public void WrongOrMissingCredentialsFaultAndTheOperationDoesNotRun()
        {
            const uint spid = 3001;
            using (var client = new Client("DEV", "wrong"))
            {
                // A known name with the wrong password faults.
                Assert.Throws<FaultException>(() => client.Service.doProvisioning(spid));
            }
            using (var client = new Client("", Client.Password))
            {
                // An empty name faults even with the right password.
                Assert.Throws<FaultException>(() => client.Service.doProvisioning(spid));
            }
            using (var client = new Client("0", "0"))
            {
                // A name and password that match no distributor fault too.
                Assert.Throws<FaultException>(() => client.Service.doProvisioning(spid));
            }
            using (var client = new Client())
            {
                bool registered;
                // The container stays unregistered, which shows none of the faulted calls ran
                // doProvisioning.
                Assert.Equal(CommandResult.ROOTPA_OK, client.Service.isSPContainerRegistered(spid, out registered).result);
                Assert.False(registered);
            }
        }

        [Fact]
        public void StandardDistributorIsDeniedDeveloperAndOemJobs()
        {
            using (var client = new Client("Standard"))
            {
                // Denied although no root container work has run, so the permission check answers
                // first.
                Assert.Equal(CommandResult.ROOTPA_ERROR_PERMISSION_DENIED, client.Service.unregisterRootContainer().result);
                Assert.Equal(CommandResult.ROOTPA_ERROR_PERMISSION_DENIED,
                             client.Service.installTrustlet(3002, Uuid, new byte[] { 1 }, 0, null, 2, 1, 0).result);
                Assert.Equal(CommandResult.ROOTPA_ERROR_PERMISSION_DENIED,
                             client.Service.installTrustletOrKey(3002, Uuid, null, new byte[] { 1 }, 0, null).result);
            }
        }

        [Fact]
        public void DeveloperInstallsTrustletIntoSpContainer()
        {
            const uint spid = 3003;
            Provision(spid);
            byte[] trustlet = { 0xCA, 0xFE, 0x01, 0x02 };
            using (var client = new Client("DEV"))
            {
                Assert.Equal(CommandResult.ROOTPA_ERROR_ILLEGAL_ARGUMENT,
                             client.Service.installTrustlet((int)spid, new byte[15], trustlet, 0, null, 2, 1, 0).result);

                Assert.Equal(CommandResult.ROOTPA_OK,
                             client.Service.installTrustlet((int)spid, Uuid, trustlet, 0, null, 2, 1, 0).result);
                Assert.Contains(ProvisioningState.PROVISIONING_STATE_INSTALL_TRUSTLET, client.WaitForExit());
                // The FeedbackTrustlet callback delivers exactly the bytes sent, once.
                Assert.Equal(trustlet, Assert.Single(client.Trustlets));

                SpContainerStructure structure;
                Assert.Equal(CommandResult.ROOTPA_OK, client.Service.getSPContainerStructure(spid, out structure).result);
                Assert.Equal(1, structure.nbrOfTlts);
                TltContainerData container = Assert.Single(structure.tltContainers);
                Assert.Equal(Uuid, container.uuid.value);
                // The installed trustlet's container reports the REGISTERED value as an int.
                Assert.Equal((int)TrustletContainerState.REGISTERED, container.state);
            }
        }

        [Fact]
        public void TrustletWithoutSpContainerIsRefused()
        {
            using (var client = new Client("DEV"))
            {
                Assert.Equal(CommandResult.ROOTPA_ERROR_SE_PRECONDITION_NOT_MET,
                             client.Service.installTrustlet(3004, Uuid, new byte[] { 1 }, 0, null, 2, 1, 0).result);
                // The lock is free after the refusal, so the refused install did not keep it.
                Assert.Equal(CommandResult.ROOTPA_OK, client.Service.acquireLock().result);
                client.Service.releaseLock();
            }
        }

        [Fact]
        public void DeveloperInstallsKeyButNotTrustletAndKeyTogether()
        {
            const uint spid = 3005;
            Provision(spid);
            byte[] key = { 7, 7, 7 };
            using (var client = new Client("DEV"))
            {
                Assert.Equal(CommandResult.ROOTPA_ERROR_ILLEGAL_ARGUMENT,
                             client.Service.installTrustletOrKey((int)spid, Uuid, new byte[] { 1 }, key, 0, null).result);

                Assert.Equal(CommandResult.ROOTPA_OK,
                             client.Service.installTrustletOrKey((int)spid, Uuid, null, key, 0, null).result);
                Assert.Contains(ProvisioningState.PROVISIONING_STATE_INSTALL_TRUSTLET, client.WaitForExit());
                Assert.Equal(key, Assert.Single(client.Trustlets));
            }
        }

        [Fact]
        public void OemUnregistersRootContainer()
        {
            Provision(3006);
            using (var client = new Client("OEM"))
            {
                Assert.Equal(CommandResult.ROOTPA_OK, client.Service.unregisterRootContainer().result);
                Assert.Contains(ProvisioningState.UNREGISTERING_ROOT_CONTAINER, client.WaitForExit());
                // A second unregister finds no root container.
                Assert.Equal(CommandResult.ROOTPA_ERROR_INTERNAL_NO_CONTAINER, client.Service.unregisterRootContainer().result);

                bool registered;
                Assert.Equal(CommandResult.ROOTPA_OK, client.Service.isRootContainerRegistered(out registered).result);
                Assert.False(registered);
                // Unregistering the root container also removes the SP container provisioned under
                // it.
                Assert.Equal(CommandResult.ROOTPA_OK, client.Service.isSPContainerRegistered(3006, out registered).result);
                Assert.False(registered);
            }
        }
    }
}

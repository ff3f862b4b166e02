/*
 * Drives the device operations of the shared running service through fresh Client connections: the
 * session lock, CMP command execution, version and device id, and provisioning with the container
 * queries that follow it. All tests in the "service" collection share one service process and
 * xUnit runs them one after another, so the lock, the root container and the SP containers carry
 * over between tests. That is why these tests always give the lock back and pick spids that no
 * other test uses.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace RootPaApp.Tests
{
    [Collection("service")]
    public class DeviceTests
    {
        [Fact]
        public void LockIsTakenAndGivenBackOnce()
        {
            using (var client = new Client())
            using (var other = new Client())
            {
                // The lock is not re-entrant: a second acquire from the same holder is refused,
                // and while it is held another client's getVersion is refused too.
                Assert.Equal(CommandResult.ROOTPA_OK, client.Service.acquireLock().result);
                Assert.Equal(CommandResult.ROOTPA_ERROR_LOCK, client.Service.acquireLock().result);
                mcVersionInfo_t version;
                Assert.Equal(CommandResult.ROOTPA_ERROR_LOCK, other.Service.getVersion(out version).result);
                Assert.Equal(CommandResult.ROOTPA_OK, client.Service.releaseLock().result);
                // Releasing a lock that is no longer held is reported as a lock error, not
                // ignored.
                Assert.Equal(CommandResult.ROOTPA_ERROR_LOCK, client.Service.releaseLock().result);

                // the call that was refused does not take the lock later
                Assert.Equal(CommandResult.ROOTPA_OK, client.Service.acquireLock().result);
                // Released so later tests in the shared service find the lock free.
                client.Service.releaseLock();
            }
        }

        [Fact]
        public void CmpCommandsNeedTheLockAndAnswerEach()
        {
            // Two commands with distinct ids and contents, so the responses' order and their
            // echoed payloads can each be checked.
            var commands = new[]
            {
                new CmpCommand { length = 3, contentP = new byte[] { 1, 2, 3 }, hdr = new CommonMessage { id = 4 } },
                new CmpCommand { length = 1, contentP = new byte[] { 9 }, hdr = new CommonMessage { id = 7 } }
            };
            CmpCommand[] responses;
            using (var client = new Client())
            {
                Assert.Equal(CommandResult.ROOTPA_ERROR_LOCK, client.Service.executeCmpCommands(commands, out responses).result);
                // The empty array is refused as an illegal argument although no lock is held, so
                // that check answers before the lock check does.
                Assert.Equal(CommandResult.ROOTPA_ERROR_ILLEGAL_ARGUMENT,
                             client.Service.executeCmpCommands(new CmpCommand[0], out responses).result);

                Assert.Equal(CommandResult.ROOTPA_OK, client.Service.acquireLock().result);
                CommandResult result = client.Service.executeCmpCommands(commands, out responses);
                // Released before any assertion, so a failing assertion cannot leave the lock held
                // for the other tests.
                client.Service.releaseLock();

                Assert.Equal(CommandResult.ROOTPA_OK, result.result);
                // Each response id is its command id with the top bit set, 4 giving 0x80000004 and
                // 7 giving 0x80000007, in command order.
                Assert.Equal(new uint[] { 0x80000004, 0x80000007 }, responses.Select(r => r.hdr.id));
                Assert.Equal(new byte[] { 1, 2, 3 }, responses[0].contentP);
                Assert.Equal(new byte[] { 9 }, responses[1].contentP);
            }
        }

        [Fact]
        public void VersionAndDeviceIdComeFromTheDevice()
        {
            using (var client = new Client())
            {
                mcVersionInfo_t version;
                Assert.Equal(CommandResult.ROOTPA_OK, client.Service.getVersion(out version).result);
                // productId is a char array; it is turned into a string and checked by prefix
                // only.
                Assert.StartsWith("rootpacommon", new string(version.productId));
                Assert.NotEqual(0u, version.versionCmp);

                byte[] suid;
                Assert.Equal(CommandResult.ROOTPA_OK, client.Service.getDeviceId(out suid).result);
                string machineId = File.ReadAllText("/etc/machine-id").Trim();
                // The device id bytes, written as two lowercase hex digits each, must equal the
                // machine id text; bytes 0x0a, 0xff give "0aff".
                Assert.Equal(machineId, string.Concat(suid.Select(b => b.ToString("x2"))));
            }
        }

        [Fact]
        public void ProvisioningReportsStatesAndCreatesTheSpContainer()
        {
            const uint spid = 2001;
            using (var client = new Client())
            {
                Assert.Equal(CommandResult.ROOTPA_OK, client.Service.doProvisioning(spid).result);
                // CREATING_ROOT_CONTAINER is dropped because the root container may already exist
                // from another test's provisioning in the shared service.
                var states = client.WaitForExit().Where(s => s != ProvisioningState.CREATING_ROOT_CONTAINER);
                Assert.Equal(new[]
                {
                    ProvisioningState.CONNECTING_SERVICE_ENABLER, ProvisioningState.AUTHENTICATING_SOC,
                    ProvisioningState.AUTHENTICATING_ROOT, ProvisioningState.CREATING_SP_CONTAINER,
                    ProvisioningState.FINISHED_PROVISIONING, ProvisioningState.PROVISIONING_STATE_THREAD_EXITING
                }, states.ToArray());

                bool registered;
                Assert.Equal(CommandResult.ROOTPA_OK, client.Service.isRootContainerRegistered(out registered).result);
                Assert.True(registered);

                // 2999 is never provisioned, so it must read as unregistered and DOES_NOT_EXIST on
                // every query.
                foreach (uint asked in new[] { spid, 2999u })
                {
                    SPContainerState expected = asked == spid ? SPContainerState.ACTIVATED : SPContainerState.DOES_NOT_EXIST;
                    Assert.Equal(CommandResult.ROOTPA_OK, client.Service.isSPContainerRegistered(asked, out registered).result);
                    Assert.Equal(asked == spid, registered);
                    SPContainerState state;
                    Assert.Equal(CommandResult.ROOTPA_OK, client.Service.getSPContainerState(asked, out state).result);
                    Assert.Equal(expected, state);
                    SpContainerStructure structure;
                    Assert.Equal(CommandResult.ROOTPA_OK, client.Service.getSPContainerStructure(asked, out structure).result);
                    // The structure carries the state as an int holding the enum's value.
                    Assert.Equal((int)expected, structure.state);
                    Assert.Empty(structure.tltContainers);
                }
            }
        }
    }
}

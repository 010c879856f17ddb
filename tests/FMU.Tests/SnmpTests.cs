/*
 * Tests the SNMP layer directly. SNMPClient.GetSNMPClient builds a client for one address, and the
 * tests use it for single gets, ordered lists, next and bulk walks, and writes. They also check
 * which credentials and addresses yield no client or no values. A DeviceDiscovery is stopped
 * mid-search and then run again to completion, and PrintingDevice reports printer and duplex
 * capability.
 */
using FMUSnmpUtil;
using Lextm.SharpSnmpLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace FMU.Tests
{
    public class SnmpTests
    {
        [Theory]
        [InlineData(Printers.Full, "C7020-stand-in")]
        [InlineData(Printers.V3Only, "C620-stand-in")]
        public void ClientGetsListsWalksAndSets(string ip, string sysName)
        {
            // The same call, with v3 credentials and the "private" community, yields a client for
            // the community printer and for the v3-only printer.
            ISNMPClient client = SNMPClient.GetSNMPClient(ip, Printers.FmuUser(), 2000, "private");
            Assert.NotNull(client);

            // The theory's sysName argument is the value each printer returns for sysName.0.
            Assert.Equal(sysName, client.Get("1.3.6.1.2.1.1.5.0"));
            // GetList keeps one entry per OID in request order. An instance with no value gives an
            // empty string rather than dropping out, and an OID-valued object comes back as dotted
            // text.
            Assert.Equal(new List<string> { sysName, "", "1.3.6.1.2.1.25.3.1.5" },
                client.GetList(new List<string> { "1.3.6.1.2.1.1.5.0", "1.3.6.1.2.1.1.5.1", "1.3.6.1.2.1.25.3.2.1.2.1" }));

            SimpleOID next = new SimpleOID { oid = "1.3.6.1.2.1.25.2.3.1.2" };
            // Each GetNext rewrites the ref argument with the next OID and its data. Starting at
            // the column, the first call gives row .1 and the second gives row .2.
            Assert.True(client.GetNext(ref next));
            Assert.Equal("1.3.6.1.2.1.25.2.3.1.2.1", next.oid);
            Assert.True(client.GetNext(ref next));
            Assert.Equal("1.3.6.1.2.1.25.2.3.1.2.2", next.oid);
            Assert.Equal("1.3.6.1.2.1.25.2.1.4", next.data);

            List<string> types = client.GetBulk("1.3.6.1.2.1.25.2.3.1.2");
            // The bulk walk returns the same column's values in row order, beginning with the two
            // rows seen by GetNext.
            Assert.Equal(new[] { "1.3.6.1.2.1.25.2.1.2", "1.3.6.1.2.1.25.2.1.4" }, types.GetRange(0, 2));
            Assert.All(types, type => Assert.StartsWith("1.3.6.1.2.1.25.2.1.", type));
        }

        [Fact]
        public void V3PrivacyOtherThanDesOrAesGivesNoValues()
        {
            SNMPV3Info info = Printers.FmuUser();
            ISNMPClient client = SNMPClient.GetSNMPClient(Printers.V3Only, info, 2000);
            // The privacy setting is changed after the client is made. The calls that follow give
            // empty lists rather than failing.
            info.SetAuthenticationAndEncryption("MD5 / 3DES");

            Assert.Empty(client.GetList(new List<string> { "1.3.6.1.2.1.1.5.0" }));
            Assert.Empty(client.GetBulk("1.3.6.1.2.1.25.2.3.1.2"));
        }

        [Fact]
        public void ExtendedSearchStoppedThenStartedAgainCompletesEachTime()
        {
            var found = new ConcurrentQueue<string>();
            int completions = 0;
            DeviceDiscovery discovery = new DeviceDiscovery(null);
            discovery.Initialize((type, device) =>
            {
                // Completions are counted atomically, and every other callback is a found device.
                if (type == DiscoveryCallbackType.DISCOVERY_COMPLETE) Interlocked.Increment(ref completions);
                else found.Enqueue(device.GetIPAddress());
            });

            // ExtendSearchToNetwork returns only when its search is over, so the first run goes on
            // a task to leave this thread free to stop it.
            Task stopped = Task.Run(() => discovery.ExtendSearchToNetwork("255.255.255.240", "10.77.0.1"));
            Thread.Sleep(300);
            discovery.StopExtendSearchAsyncTask();
            Assert.True(stopped.Wait(TimeSpan.FromSeconds(60)));
            // A stopped search still reports completion, exactly once.
            Assert.Equal(1, completions);

            // Reports from the stopped run are discarded so only the second run's finds are
            // compared.
            while (found.TryDequeue(out _)) { }
            discovery.ExtendSearchToNetwork("255.255.255.240", "10.77.0.1");
            // The second, blocking run on the same object completes again and finds both answering
            // printers.
            Assert.Equal(2, completions);
            Assert.Equal(new[] { Printers.Full, Printers.LowEnd }, found.OrderBy(ip => ip));
        }

        [Fact]
        public void SetWritesThePrinterObjects()
        {
            // No v3 credentials are given, and the "private" community is used for writing.
            ISNMPClient client = SNMPClient.GetSNMPClient(Printers.Full, null, 2000, "private");

            Assert.True(client.Set("1.3.6.1.4.1.253.8.53.5.2.1.3.1", "OI=test"));
            Assert.Equal("OI=test", client.Get("1.3.6.1.4.1.253.8.53.5.2.1.3.1"));
            // The list overload writes typed variables. Get returns the integer as the text "7".
            Assert.True(client.Set(new List<Variable> { new Variable(new ObjectIdentifier("1.3.6.1.4.1.253.8.53.5.2.1.2.1"), new Integer32(7)) }));
            Assert.Equal("7", client.Get("1.3.6.1.4.1.253.8.53.5.2.1.2.1"));
            // The read community may not write.
            Assert.False(SNMPClient.GetSNMPClient(Printers.Full, null, 2000, "public").Set("1.3.6.1.4.1.253.8.53.5.2.1.3.1", "x"));
        }

        [Fact]
        public void WrongOrMissingCredentialsGiveNoClient()
        {
            // A wrong password, no credentials and an address that does not answer each give no
            // client at all.
            Assert.Null(SNMPClient.GetSNMPClient(Printers.V3Only, Printers.FmuUser("wrongpassword"), 2000));
            Assert.Null(SNMPClient.GetSNMPClient(Printers.V3Only, null, 2000));
            Assert.Null(SNMPClient.GetSNMPClient("10.77.0.9", Printers.FmuUser(), 2000));
        }

        [Fact]
        public void PrintingDeviceAnswersFromThePrinterMib()
        {
            PrintingDevice duplex = new PrintingDevice(Printers.Full, null, 2000);
            PrintingDevice simplex = new PrintingDevice(Printers.LowEnd, null, 2000);

            Assert.True(duplex.IsPrinter());
            // With the same empty argument, CanDuplex is true for one printer and false for the
            // other.
            Assert.True(duplex.CanDuplex(""));
            Assert.False(simplex.CanDuplex(""));
        }
    }
}

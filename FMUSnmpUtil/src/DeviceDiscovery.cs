/*
 * Finds SNMP printers in two ways: a local discovery that passes the stored v3 details to a v2 and
 * a v3 client, and an extended sweep that probes each address of a subnet. Both paths report
 * through one delegate set by Initialize, so Initialize must run before any discovery starts. The
 * client callbacks reach that delegate through DiscoverSnmpClientCallBack, while the sweep calls
 * it directly with DEVICES_FOUND per answering device and DISCOVERY_COMPLETE at the end. The sweep
 * probes one batch of addresses at a time on the thread pool, and a shared token source lets
 * StopExtendSearchAsyncTask end it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FMUSnmpUtil
{
    public class DeviceDiscovery
    {
        /// <summary>
        /// Both clients get the same forwarding callback: the v2 client through its Initialize
        /// call, the v3 client through its constructor.
        /// </summary>
        public DeviceDiscovery(SNMPV3Info snmpV3Info, ushort timeout = 30000, string cmtyStr = "public")
        {
            _snmpV3Info     = snmpV3Info;
            m_Timeout       = timeout;
            m_CommunityString = cmtyStr;

            m_snmpV2Client = new SNMPV2Client();
            m_snmpV2Client.Initialize(DiscoverSnmpClientCallBack);

            m_snmpV3Client = new SNMPV3client(DiscoverSnmpClientCallBack);

            ExtendSearchCancellationTokenSource = new CancellationTokenSource();
        }

        private ISNMPClient m_snmpV2Client;

        private ISNMPClient m_snmpV3Client;

        private Helper m_Helper;

        private ushort m_Timeout = 30000;

        private string m_CommunityString = "public";

        protected SNMPV3Info _snmpV3Info;

        /// <summary>
        /// Shared by every probe of the current sweep; ExtendSearchToNetwork swaps in a new source
        /// only when this one has already been cancelled.
        /// </summary>
        public CancellationTokenSource ExtendSearchCancellationTokenSource;

        /// <summary>
        /// Sweep probes call this from thread-pool threads, so several calls can run at the same
        /// time.
        /// </summary>
        public DiscoveryCallbackDelegate m_oDeviceDiscoveryCallbackDelegate;

        public void DiscoverSnmpClientCallBack(DiscoveryCallbackType eType, PrintingDevice str)
        {
            m_oDeviceDiscoveryCallbackDelegate(eType, str);
        }

        public void Initialize(DiscoveryCallbackDelegate oDelegate)
        {
            m_oDeviceDiscoveryCallbackDelegate = oDelegate;
        }

        /// <summary>
        /// Discovers local devices through the Discover of each SNMP client.
        /// </summary>
        public void DiscoverLocalDevices()
        {
            try
            {
                // Runs in order, so an exception from the v2 discovery skips the v3 one; either
                // exception is only written to the console.
                m_snmpV2Client.Discover(null);
                m_snmpV3Client.Discover(_snmpV3Info);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        public void StartDiscovery()
        {
            DiscoverLocalDevices();
        }

        public void ExtendSearchToNetwork(String strsubnet, String strgateway)
        {
            // When true, the network and broadcast addresses are dropped from the range.
            bool filterUsable = true;

            // Extended search (Extended search should not use filterUsable (1st and last IP address shoulb be included))
            if (strsubnet == "255.255.255.255")
            {
                filterUsable = false;
            }

            // A search stopped earlier leaves its token cancelled; a new search gets a new one.
            if (ExtendSearchCancellationTokenSource.IsCancellationRequested)
            {
                ExtendSearchCancellationTokenSource = new CancellationTokenSource();
            }

            m_Helper = new Helper();

            // https://stackoverflow.com/questions/8236506/c-sharp-getting-adapter-from-ip-address
            UInt32[] range = m_Helper.GetIpAddressRange(strgateway, strsubnet, filterUsable);

            // Should scan only in specified IPV4 Subnet Range
            while (range[0] <= range[1])
            {
                int chunksize = 127;
                int chunklen  = 0;

                List<String> ipAddrList = new List<string>();

                // Fills the batch until it holds 127 addresses or the end of the range has been
                // passed; range[0] is the cursor shared with the outer loop.
                while (chunklen != chunksize && range[0] <= range[1])
                {
                    ipAddrList.Add(m_Helper.GetIPAddressAsString(range[0]));

                    chunklen++;
                    range[0]++;
                }

                if (ipAddrList != null)
                {
                    // Blocks the calling thread until every probe in the batch completes; a
                    // cancelled probe faults the batch, Wait rethrows it as an AggregateException,
                    // and the search ends there.
                    try
                    {
                        ExploreIPAddressAsync(ipAddrList).Wait();
                    }
                    catch (AggregateException)
                    {
                        break;
                    }
                }
            }

            // Completion is reported after every batch has returned, or the search was stopped.
            m_oDeviceDiscoveryCallbackDelegate(DiscoveryCallbackType.DISCOVERY_COMPLETE, null);
        }

        /// <summary>
        /// Cancelling stops only the probes that have not started yet; a probe already inside
        /// GetBasicInfo runs to its end.
        /// </summary>
        public void StopExtendSearchAsyncTask()
        {
            if (ExtendSearchCancellationTokenSource.Token.CanBeCanceled)
            {
                ExtendSearchCancellationTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Every probe of the batch gets the token read here, so a later swap of the source does
        /// not reach them.
        /// </summary>
        public async Task ExploreIPAddressAsync(List<String> ipaddresslist)
        {
            var tasks = new List<Task<Tuple<String, bool>>>();

            foreach (String ipaddr in ipaddresslist)
            {
                tasks.Add(ExamineIPAddressAsync(ExtendSearchCancellationTokenSource.Token, ipaddr));
            }
            
            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// The result tuple carries true whenever the probe ends without an exception, whether or
        /// not a device answered; found devices are reported only through the delegate.
        /// </summary>
        public async Task<Tuple<String, bool>> ExamineIPAddressAsync(CancellationToken token, String IPaddress)
        {
            await Task.Run(async () =>
                                       {
                                           token.ThrowIfCancellationRequested();

                                           // Building the device already chooses its SNMP client,
                                           // using a timeout value of 1000, so an unreachable
                                           // address costs time here before GetBasicInfo returns
                                           // false.
                                           PrintingDevice device = new PrintingDevice(IPaddress, _snmpV3Info, 1000);

                                           if (device.GetBasicInfo())
                                           {
                                               m_oDeviceDiscoveryCallbackDelegate(DiscoveryCallbackType.DEVICES_FOUND, device);
                                           }
                                       });

            return Tuple.Create(IPaddress, true);
        }

        public bool VerifyPrinterIP(ref PrintingDevice printingDevice)
        {
            return printingDevice.GetBasicInfo();
        }
    }
}

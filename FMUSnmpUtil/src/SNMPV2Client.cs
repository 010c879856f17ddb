/*
 * Reads and writes SNMPv2c values on one agent, and broadcasts discovery to find others, using
 * SharpSnmpLib's Messenger and request messages. Each read or write builds a request from the
 * stored endpoint, community string and timeout, and sends it synchronously. Results of
 * "NoSuchInstance" or "NoSuchObject" count as absent. The caught library exceptions are logged
 * through Logger, and the method returns an empty result or false instead of throwing. Discovery
 * reports each agent that answers, as a PrintingDevice, through the delegate stored by
 * Initialize(DiscoveryCallbackDelegate), so that call must come before Discover.
 */
using FMUDataModel;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using System;
using System.Collections.Generic;
using System.Net;

namespace FMUSnmpUtil
{
    /// <summary>
    /// Implements every ISNMPClient member; Initialize() and Exit() have no effect beyond returning
    /// false.
    /// </summary>
    internal class SNMPV2Client : ISNMPClient
    {
        #region Declarations

        /// <summary>
        /// Agent address on UDP port 161, assigned only by the three-argument constructor; the
        /// parameterless constructor leaves it null, and every get and set method sends to it.
        /// </summary>
        IPEndPoint m_printerIPEndPoint;

        /// <summary>
        /// GetBulk settings: with zero non-repeaters the single requested OID repeats, and up to
        /// ten varbinds are asked for, so one GetBulk call yields at most ten values.
        /// </summary>
        int nonRepeaters = 0;
        int maxRepetitions = 10;

        /// <summary>
        /// Invoked by DiscovererAgentFound without a null check, so a delegate has to be registered
        /// through Initialize before Discover runs.
        /// </summary>
        public DiscoveryCallbackDelegate m_oCallbackDelegate;

        /// <summary>
        /// Milliseconds to wait for each reply; being a ushort, it cannot exceed 65535.
        /// </summary>
        ushort m_Timeout = 30000;

        string m_CommunityString = "public";

        static string m_ipAddress = String.Empty;

        #endregion


        #region Public API
        public SNMPV2Client()
        {


        }

        /// <summary>
        /// IPAddress.Parse throws on a malformed address, so construction fails instead of
        /// producing a client without an endpoint.
        /// </summary>
        public SNMPV2Client(string ipAddress, ushort timeout = 30000, string cmtyStr = "public")
        {
            m_printerIPEndPoint = new IPEndPoint(IPAddress.Parse(ipAddress), 161);
            m_Timeout = timeout;
            m_CommunityString = cmtyStr;
        }

        #endregion

        #region ISNMPClient

        public void Initialize(DiscoveryCallbackDelegate oDelegate)
        {
            this.m_oCallbackDelegate = oDelegate;
        }

        /// <summary>
        /// The sNMPV3Info argument is not read: discovery always uses version 2 with community
        /// "public", broadcast to port 161, collecting replies over a 6000 ms interval, and the
        /// method returns true whatever is found.
        /// </summary>
        public bool Discover(SNMPV3Info sNMPV3Info)
        {
            Discoverer discoverer = new Discoverer();
            discoverer.AgentFound += DiscovererAgentFound;
            discoverer.Discover(VersionCode.V2, new IPEndPoint(IPAddress.Broadcast, 161), new OctetString("public"), 6000);
            return true;
        }

        /// <summary>
        /// Each agent becomes a PrintingDevice with a 30000 ms timeout and community "public"; it
        /// is passed to the callback only if GetBasicInfo succeeds, and otherwise it is dropped
        /// without logging.
        /// </summary>
        private void DiscovererAgentFound(object sender, AgentFoundEventArgs e)
        {
            PrintingDevice device = new PrintingDevice(e.Agent.Address.ToString(), null, 30000, "public");

            if (device.GetBasicInfo())
            {
                m_oCallbackDelegate(DiscoveryCallbackType.DEVICES_FOUND, device);
            }
        }

        public bool Exit()
        {
            return false;
        }

        /// <summary>
        /// Returns the text of the first returned varbind. An empty string comes back when the
        /// value is missing, when no varbind returns, or when an exception is caught. The caller
        /// therefore cannot tell an empty value from a failure.
        /// </summary>
        public string Get(string oid)
        {
            string data = "";
            try
            {
                IList<Variable> oidList = Messenger.Get(VersionCode.V2, m_printerIPEndPoint, new OctetString(m_CommunityString), new List<Variable>() { new Variable(new ObjectIdentifier(oid)) }, m_Timeout);

                if (oidList.Count >= 1)
                {
                    string value = oidList[0].Data.ToString();

                    // SharpSnmpLib represents these v2 exception values as data objects whose text
                    // is exactly these words, so the test compares strings.
                    if (value != "NoSuchInstance" && value != "NoSuchObject")
                    {
                        data = value;
                    }
                }
            }
            catch (Lextm.SharpSnmpLib.Messaging.TimeoutException ex)
            {
                Logger.Log(string.Format("SNMPV2client::Get() - IP={0}, OID={1}, TimeoutException={2}", m_printerIPEndPoint.Address, oid, ex.Message), Logger.Severity.INFORM_ONCE);
            }
            catch (ErrorException ex)
            {
                Logger.Log(string.Format("SNMPV2client::Get() - IP={0}, OID={1}, ErrorException={2}", m_printerIPEndPoint.Address, oid, ex.Message), Logger.Severity.INFORM_ONCE);
            }
            catch (SnmpException ex)
            {
                Logger.Log(string.Format("SNMPV2client::Get() - IP={0}, OID={1}, SnmpException={2}", m_printerIPEndPoint.Address, oid, ex.Message), Logger.Severity.INFORM_ONCE);
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                Logger.Log(string.Format("SNMPV2client::Get() - IP={0}, OID={1} SnmpException={2}", m_printerIPEndPoint.Address, oid, ex.Message), Logger.Severity.INFORM_ONCE);
            }
            catch (Exception ex) 
            {
                Logger.Log(string.Format("SNMPV2client::Get() - IP={0}, OID={1} SnmpException={2}", m_printerIPEndPoint.Address, oid, ex.Message), Logger.Severity.INFORM_ONCE);
            }

            return data;
        }

        /// <summary>
        /// All OIDs go out in one request. Each varbind in the reply adds one string, so the result
        /// list follows request order. Example: asking for A and B when B is missing gives
        /// [valueOfA, ""].
        /// </summary>
        public List<string> GetList(List<string> oid)
        {
            List<Variable> oidList = new List<Variable>();
            // Parsing of the OID strings happens outside the try block, so a malformed OID throws
            // to the caller instead of being logged.
            for (int i = 0; i < oid.Count; i++)
            {
                Variable newOID = new Variable(new ObjectIdentifier(oid[i]), null);
                oidList.Add(newOID);
            }

            List<string> dataList = new List<string>();
            try
            {
                // An exception from this call leaves dataList empty, since nothing is added until
                // the whole reply has arrived.
                IList<Variable> oids = Messenger.Get(VersionCode.V2, m_printerIPEndPoint, new OctetString(m_CommunityString), oidList, m_Timeout);

                for (int i = 0; i < oids.Count; i++)
                {
                    string value = oids[i].Data.ToString();

                    // A missing value is kept as an empty string, so each result stands at the
                    // position of its requested OID.
                    if (value != "NoSuchInstance" && value != "NoSuchObject")
                    {
                        dataList.Add(value);
                    }
                    else
                    {
                        dataList.Add(string.Empty);
                    }
                }

            }
            catch (Lextm.SharpSnmpLib.Messaging.TimeoutException ex)
            {
                Logger.Log(string.Format("SNMPV2client::GetList() - IP={0}, TimeoutException={1}", m_printerIPEndPoint.Address, ex.Message), Logger.Severity.INFORM_ONCE);
            }
            catch (ErrorException ex)
            {
                Logger.Log(string.Format("SNMPV2client::GetList() - IP={0}, ErrorException={1}", m_printerIPEndPoint.Address, ex.Message), Logger.Severity.INFORM_ONCE);
            }
            catch (SnmpException ex)
            {
                Logger.Log(string.Format("SNMPV2client::GetList() - IP={0}, SnmpException={1}", m_printerIPEndPoint.Address, ex.Message), Logger.Severity.INFORM_ONCE);
            }

            return dataList;
        }

        /// <summary>
        /// Replaces both fields of simpleOID: oid advances to the OID the agent returned, and data
        /// holds its value. Calling this repeatedly walks a table. Example: "1.3.6.1.2.1.1.1" comes
        /// back as "1.3.6.1.2.1.1.1.0". The fields are overwritten even when false is returned.
        /// </summary>
        public bool GetNext(ref SimpleOID simpleOID)
        {
            simpleOID.data = string.Empty;
            try
            {
                Variable oid = new Variable(new ObjectIdentifier(simpleOID.oid));
                List<Variable> oidList = new List<Variable>();
                oidList.Add(oid);
                Messenger.Get(VersionCode.V2, m_printerIPEndPoint, new OctetString(m_CommunityString), oidList, m_Timeout);
                // The request id is always 0. A nonzero error status is only logged, and the
                // variables are still read afterwards.
                ISnmpMessage response = new GetNextRequestMessage(0, VersionCode.V2, new OctetString(m_CommunityString), oidList).GetResponse(m_Timeout, m_printerIPEndPoint);
                if (response.Pdu().ErrorStatus.ToInt32() != 0)
                {
                    Logger.Log(string.Format("SNMPV2client::GetNext() - IP={0}, OID={1}, error in response", m_printerIPEndPoint.Address, simpleOID.oid), Logger.Severity.INFORM_ONCE);
                }

                if (response.Pdu().Variables.Count >= 1)
                {
                    simpleOID.data = response.Pdu().Variables[0].Data.ToString();
                    simpleOID.oid = response.Pdu().Variables[0].Id.ToString();
                    if (simpleOID.data != "NoSuchInstance" && simpleOID.data != "NoSuchObject")
                    {
                        return true;
                    }
                }
            }
            catch (Lextm.SharpSnmpLib.Messaging.TimeoutException ex)
            {
                Logger.Log(string.Format("SNMPV2client::GetNext() - IP={0}, OID={1}, TimeoutException={2}", m_printerIPEndPoint.Address, simpleOID.oid, ex.Message), Logger.Severity.INFORM_ONCE);
            }
            catch (ErrorException ex)
            {
                Logger.Log(string.Format("SNMPV2client::GetNext() - IP={0}, OID={1}, ErrorException={2}", m_printerIPEndPoint.Address, simpleOID.oid, ex.Message), Logger.Severity.INFORM_ONCE);
            }
            catch (SnmpException ex)
            {
                Logger.Log(string.Format("SNMPV2client::GetNext() - IP={0}, OID={1}, SnmpException={2}", m_printerIPEndPoint.Address, simpleOID.oid, ex.Message), Logger.Severity.INFORM_ONCE);
            }
            return false;
        }

        /// <summary>
        /// Makes a single request and issues no follow-up, so at most maxRepetitions values come
        /// back even if the subtree is longer. Absent values are skipped rather than padded, so
        /// positions do not line up with table indexes the way GetList results do.
        /// </summary>
        public List<string> GetBulk(string oid)
        {
            List<string> dataList = new List<string>();
            try
            {
                Variable oidItem = new Variable(new ObjectIdentifier(oid));
                List<Variable> oidList = new List<Variable>();
                oidList.Add(oidItem);

                ISnmpMessage response = new GetBulkRequestMessage(0, VersionCode.V2, new OctetString(m_CommunityString), nonRepeaters, maxRepetitions, oidList).GetResponse(m_Timeout, m_printerIPEndPoint);
                if (response.Pdu().ErrorStatus.ToInt32() != 0)
                {
                    Logger.Log(string.Format("SNMPV2client::GetBulk() - IP={0}, OID={1} error in response", m_printerIPEndPoint.Address, oid), Logger.Severity.INFORM_ONCE);
                }

                // The returned varbinds may run past the subtree of the requested OID; the values
                // stop where they leave it.
                for (int i = 0; i < response.Pdu().Variables.Count; i++)
                {
                    // The appended dot matches only true descendants. For "1.3.6.1.2.1.43.5",
                    // "1.3.6.1.2.1.43.5.1.1" is kept, but "1.3.6.1.2.1.43.50.1" and the OID itself
                    // stop the loop.
                    if (!response.Pdu().Variables[i].Id.ToString().StartsWith(oid + "."))
                    {
                        break;
                    }
                    string value = response.Pdu().Variables[i].Data.ToString();

                    if (value != "NoSuchInstance" && value != "NoSuchObject")
                    {
                        dataList.Add(value);
                    }
                }
            }
            catch (Lextm.SharpSnmpLib.Messaging.TimeoutException ex)
            {
                Logger.Log(string.Format("SNMPV2client::GetBulk() - IP={0}, OID={1}, TimeoutException={2}", m_printerIPEndPoint.Address, oid, ex.Message), Logger.Severity.INFORM_ONCE);
            }
            catch (ErrorException ex)
            {
                Logger.Log(string.Format("SNMPV2client::GetBulk() - IP={0}, OID={1}, ErrorException={2}", m_printerIPEndPoint.Address, oid, ex.Message), Logger.Severity.INFORM_ONCE);
            }
            catch (SnmpException ex)
            {
                Logger.Log(string.Format("SNMPV2client::GetBulk() - IP={0}, OID={1}, SnmpException={2}", m_printerIPEndPoint.Address, oid, ex.Message), Logger.Severity.INFORM_ONCE);
            }

            return dataList;
        }

        /// <summary>
        /// Does nothing and returns false; the endpoint and settings come only from the
        /// constructor.
        /// </summary>
        public bool Initialize()
        {
            return false;
        }

        /// <summary>
        /// The value is always sent as an OctetString, so it suits only string-typed objects.
        /// Success means the reply held at least one varbind.
        /// </summary>
        public bool Set(string oid, string value)
        {
            try
            {
                if (Messenger.Set(VersionCode.V2, m_printerIPEndPoint, new OctetString(m_CommunityString), new List<Variable>() { new Variable(new ObjectIdentifier(oid), new OctetString(value)) }, m_Timeout).Count >= 1)
                {
                    return true;
                }
            }
            catch (Lextm.SharpSnmpLib.Messaging.TimeoutException ex)
            {
                Logger.Log(string.Format("SNMPV2client::Set() - IP={0}, OID={1}, value={2} TimeoutException={3}", m_printerIPEndPoint.Address, oid, value, ex.Message), Logger.Severity.INFORM_ONCE);
            }
            catch (ErrorException ex)
            {
                Logger.Log(string.Format("SNMPV2client::Set() - IP={0}, OID={1}, value={2} ErrorException={3}", m_printerIPEndPoint.Address, oid, value, ex.Message), Logger.Severity.INFORM_ONCE);
            }
            catch (SnmpException ex)
            {
                Logger.Log(string.Format("SNMPV2client::Set() - IP={0}, OID={1}, value={2} SnmpException={3}", m_printerIPEndPoint.Address, oid, value, ex.Message), Logger.Severity.INFORM_ONCE);
            }

            return false;
        }

        /// <summary>
        /// Each Variable keeps the type the caller gave it. Success means the reply held at least
        /// as many varbinds as were sent, so an empty list returns true if no exception occurs.
        /// </summary>
        public bool Set(List<Variable> list)
        {
            try
            {
                if (Messenger.Set(VersionCode.V2, m_printerIPEndPoint, new OctetString(m_CommunityString), list, m_Timeout).Count >= list.Count)
                {
                    return true;
                }
            }
            catch (Lextm.SharpSnmpLib.Messaging.TimeoutException ex)
            {
                Logger.Log(string.Format("SNMPV2client::Set() - IP={0}, TimeoutException={1}", m_printerIPEndPoint.Address, ex.Message), Logger.Severity.INFORM_ONCE);
            }
            catch (ErrorException ex)
            {
                Logger.Log(string.Format("SNMPV2client::Set() - IP={0}, ErrorException={1}", m_printerIPEndPoint.Address, ex.Message), Logger.Severity.INFORM_ONCE);
            }
            catch (SnmpException ex)
            {
                Logger.Log(string.Format("SNMPV2client::Set() - IP={0}, SnmpException={1}", m_printerIPEndPoint.Address, ex.Message), Logger.Severity.INFORM_ONCE);
            }

            return false;
        }
        #endregion
    }
}

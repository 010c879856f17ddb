/*
 * Runs SNMPv3 reads and writes against one agent on UDP port 161, and finds agents by broadcast.
 * Every operation follows the same path: a discovery request gets the agent's engine report, a
 * request is built with the configured user name, an empty context name and a provider from
 * GetPrivacyProvider, and if the agent answers with a report, the request is rebuilt once from
 * that report and sent again. _snmpV3Info is shared by all operations and is replaced by Discover.
 * Failures are logged and turned into empty strings, empty lists or false instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;
using FMUDataModel;
using TimeoutException = Lextm.SharpSnmpLib.Messaging.TimeoutException;

namespace FMUSnmpUtil
{
    /// <summary>
    /// An instance made with only a delegate has no endpoint or security settings, so it can only
    /// be used for Discover. An instance made with an address needs Initialize(delegate) before
    /// Discover, because Discover calls the delegate.
    /// </summary>
    class SNMPV3client : ISNMPClient
    {
        /// <summary>
        /// Stays null in the delegate-only constructor, so Get, GetList, GetNext, GetBulk and both
        /// Set overloads need the address constructor.
        /// </summary>
        private IPEndPoint m_printerIPEndPoint = null;
        /// <summary>
        /// Used in milliseconds for every GetResponse call. As a ushort it cannot exceed 65535 ms.
        /// </summary>
        private ushort m_Timeout = 30000;
        /// <summary>
        /// Nothing in this class assigns it, so every request is sent with an empty context name;
        /// blank or whitespace text would also be sent as empty.
        /// </summary>
        private string m_contextName = string.Empty;
        /// <summary>
        /// GetBulk parameters: with 0 non-repeaters and 10 repetitions, the single OID is walked
        /// for up to ten following entries.
        /// </summary>
        private int nonRepeaters = 0;
        private int maxRepetitions = 10;

        /// <summary>
        /// Called for each reported device and once when discovery finishes. Nothing checks it for
        /// null.
        /// </summary>
        public DiscoveryCallbackDelegate m_oCallbackDelegate;
        /// <summary>
        /// Read on every request and by the discovery handler. Discover replaces it, so later
        /// requests on the same instance use the settings from the last Discover.
        /// </summary>
        private SNMPV3Info _snmpV3Info;

        public void Initialize(DiscoveryCallbackDelegate oDelegate)
        {
            m_oCallbackDelegate = oDelegate;
        }

        public bool Initialize()
        {
            return false;
        }

        public bool Exit()
        {
            return false;
        }

        public SNMPV3client(string ipAddress, SNMPV3Info snmpV3Info, ushort timeout = 30000)
        {
            // IPAddress.Parse throws a FormatException on text that is not an IP address, so a bad
            // address fails here and not on the first request.
            m_printerIPEndPoint = new IPEndPoint(IPAddress.Parse(ipAddress), 161);
            m_Timeout = timeout;
            _snmpV3Info = snmpV3Info;
        }

        /// <summary>
        /// Leaves the endpoint and _snmpV3Info unset until Discover supplies the security settings.
        /// </summary>
        public SNMPV3client(DiscoveryCallbackDelegate oDelegate)
        {
            m_oCallbackDelegate = oDelegate;
        }

        private void DiscovererAgentFound(object sender, AgentFoundEventArgs e)
        {
            // Called once for each agent that answers the broadcast. It builds the device from the
            // agent's address and the current _snmpV3Info.
            PrintingDevice device = new PrintingDevice(e.Agent.Address.ToString(), _snmpV3Info, 30000, "public");
            // Agents for which GetBasicInfo does not return true are dropped without a callback.
            if (device.GetBasicInfo() == true)
                m_oCallbackDelegate(DiscoveryCallbackType.DEVICES_FOUND, device);
        }

        public bool Discover(SNMPV3Info snmpV3Info)
        {
            // Stored before the broadcast so that DiscovererAgentFound builds devices with these
            // settings.
            _snmpV3Info = snmpV3Info;
            // A new Discoverer and handler are created on each call, so handlers from earlier
            // calls are not attached to this one.
            Discoverer discoverer = new Discoverer();
            discoverer.AgentFound += DiscovererAgentFound;
            // Sent to the limited broadcast address, which routers do not forward, so only agents
            // on the local network can answer. The call is given a 6000 ms wait, and AgentFound
            // fires for each answer.
            discoverer.Discover(VersionCode.V3, new IPEndPoint(IPAddress.Broadcast, 161), null, 6000);
            // DISCOVERY_COMPLETE is sent with a null device once Discover has returned. The method
            // returns true whatever was found.
            m_oCallbackDelegate(DiscoveryCallbackType.DISCOVERY_COMPLETE, null);
            return true;
        }

        /// <summary>
        /// Maps the configured security level (case-insensitive) to a privacy provider. An
        /// unrecognised level string falls back to the same result as NOAUTHNOPRIV. Throws
        /// SnmpException, which every caller catches, when privacy is requested but the encryption
        /// name is neither DES nor AES, or the chosen algorithm is not supported on this runtime.
        /// </summary>
        public IPrivacyProvider GetPrivacyProvider()
        {
            // An unrecognised level string keeps this starting value. For example, "authPriv"
            // becomes "AUTHPRIV" and gives Authentication | Privacy | Reportable.
            Levels privacyLevels = Levels.Reportable;
            if (_snmpV3Info.SecurityLevel.ToUpperInvariant() == "NOAUTHNOPRIV")
                privacyLevels = Levels.Reportable;
            else if (_snmpV3Info.SecurityLevel.ToUpperInvariant() == "AUTHNOPRIV")
                privacyLevels = Levels.Authentication | Levels.Reportable;
            else if (_snmpV3Info.SecurityLevel.ToUpperInvariant() == "AUTHPRIV")
                privacyLevels = Levels.Authentication | Levels.Privacy | Levels.Reportable;

            // Only levels with the Authentication bit look up MD5 or SHA. Otherwise the library's
            // default provider is used, which applies no authentication.
            IAuthenticationProvider authenticationProvider = ((privacyLevels & Levels.Authentication) == Levels.Authentication)
                ? GetAuthenticationProviderByName(_snmpV3Info.Authentication, _snmpV3Info.AuthPassword)
                : DefaultAuthenticationProvider.Instance;

            IPrivacyProvider privacyProvider = null;
            // Privacy needs both a matching name, DES or AES in any case, and the library's
            // IsSupported flag for that algorithm. If the name matches but IsSupported is false,
            // control falls through to the exception.
            if ((privacyLevels & Levels.Privacy) == Levels.Privacy)
            {
                if (DESPrivacyProvider.IsSupported && _snmpV3Info.Encryption.ToUpperInvariant() == "DES")
                    privacyProvider = new DESPrivacyProvider(new OctetString(_snmpV3Info.PrivacyPassword), authenticationProvider);
                else if (AESPrivacyProviderBase.IsSupported && _snmpV3Info.Encryption.ToUpperInvariant() == "AES")
                    privacyProvider = new AESPrivacyProvider(new OctetString(_snmpV3Info.PrivacyPassword), authenticationProvider);
                else
                {
                    Logger.Log("DES (ECB) is not supported by .NET Core.", Logger.Severity.Warning);
                    throw new SnmpException("unsupported privacy " + _snmpV3Info.Encryption);
                }
            }
            else
            {
                // Used for both no-privacy levels. It wraps the authentication provider chosen
                // above, so AUTHNOPRIV still authenticates but sends without encryption.
                privacyProvider = new DefaultPrivacyProvider(authenticationProvider);
            }

            return privacyProvider;
        }

        /// <summary>
        /// Compares names without regard to case, so "md5" and "Sha" are accepted. The phrase
        /// becomes the authentication password.
        /// </summary>
        static IAuthenticationProvider GetAuthenticationProviderByName(string authentication, string phrase)
        {
            if (authentication.ToUpperInvariant() == "MD5")
                return new MD5AuthenticationProvider(new OctetString(phrase));

            if (authentication.ToUpperInvariant() == "SHA")
                return new SHA1AuthenticationProvider(new OctetString(phrase));

            // This ArgumentException is not an SnmpException. Get logs it through its general
            // catch, but GetList, GetNext, GetBulk and the Set methods have no handler for it, so
            // it reaches their callers.
            throw new ArgumentException("unknown name", "authentication");
        }

        public string Get(string oid)
        {
            // Stays empty on any failure, on a second report, and when the agent answers with a
            // NoSuchInstance or NoSuchObject marker.
            string value = "";
            try
            {
                // The discovery round trip returns a report that carries the agent's engine
                // details, which the following request needs to build its security parameters.
                // Each Get therefore makes at least two round trips.
                ReportMessage report = Messenger.GetNextDiscovery(SnmpType.GetRequestPdu).GetResponse(
                            m_Timeout, m_printerIPEndPoint);

                // Each send can wait up to m_Timeout. With the default of 30000 and a retry, a
                // slow agent can hold one call for close to 90 seconds before the third wait runs
                // out.
                ISnmpMessage response = new GetRequestMessage(VersionCode.V3, Messenger.NextMessageId,
                            Messenger.NextRequestId, new OctetString(_snmpV3Info.UserName),
                            new OctetString(string.IsNullOrWhiteSpace(m_contextName) ? string.Empty : m_contextName),
                            new List<Variable>() { new Variable(new ObjectIdentifier(oid)) },
                            GetPrivacyProvider(), Messenger.MaxMessageSize, report).GetResponse(
                            m_Timeout, m_printerIPEndPoint);

                if (response is ReportMessage)
                {
                    if (response.Pdu().Variables.Count == 0)
                        Logger.Log($"SNMPV3client::Get() - IP={m_printerIPEndPoint.Address}, OID={oid} wrong report message received", Logger.Severity.Warning);
                    else if (response.Pdu().Variables[0].Id != Messenger.NotInTimeWindow)
                        Logger.Log($"SNMPV3client::Get() - IP={m_printerIPEndPoint.Address}, OID={oid} error in response, NotInTimeWindow", Logger.Severity.Warning);
                    // A report instead of a response means the first attempt was not accepted. The
                    // request is rebuilt with fresh message and request IDs and the just-received
                    // report as the discovery context, then sent once more. No third attempt is
                    // made: a second report means the request was refused.
                    response = new GetRequestMessage(VersionCode.V3, Messenger.NextMessageId,
                        Messenger.NextRequestId, new OctetString(_snmpV3Info.UserName),
                        new OctetString(string.IsNullOrWhiteSpace(m_contextName) ? string.Empty : m_contextName),
                        new List<Variable>() { new Variable(new ObjectIdentifier(oid)) },
                        GetPrivacyProvider(), Messenger.MaxMessageSize, response).GetResponse(m_Timeout, m_printerIPEndPoint);
                }
                else
                {
                    // A nonzero error status is only logged. The first variable is still read
                    // below and can become the result.
                    if (response.Pdu().ErrorStatus.ToInt32() != 0)
                        Logger.Log($"SNMPV3client::Get() - IP={m_printerIPEndPoint.Address}, OID={oid} error in response", Logger.Severity.Warning);
                }
                // Only the first variable of a response is read. The agent's NoSuchInstance and
                // NoSuchObject markers are turned into an empty result, so the caller cannot tell a
                // missing OID from a failed request.
                if (!(response is ReportMessage) && response.Pdu().Variables.Count >= 1)
                {
                    string tmp = response.Pdu().Variables[0].Data.ToString();
                    // The check compares the text form of the data, so a real value spelled
                    // exactly like a marker would also give an empty result.
                    if (tmp != "NoSuchInstance" && tmp != "NoSuchObject")
                        value = tmp;
                }
            }
            catch (TimeoutException e)
            {
                Logger.Log($"SNMPV3client::Get() - IP={m_printerIPEndPoint.Address}, OID={oid} TimeoutException={e.Message}", Logger.Severity.Warning);
            }
            catch (ErrorException e)
            {
                Logger.Log($"SNMPV3client::Get() - IP={m_printerIPEndPoint.Address}, OID={oid} ErrorException={e.Message}", Logger.Severity.Warning);
            }
            catch (SnmpException e)
            {
                Logger.Log($"SNMPV3client::Get() - IP={m_printerIPEndPoint.Address}, OID={oid} SnmpException={e.Message}", Logger.Severity.Warning);
            }
            catch (System.Net.Sockets.SocketException e)
            {
                Logger.Log($"SNMPV3client::Get() - IP={m_printerIPEndPoint.Address}, OID={oid} SnmpException={e.Message}", Logger.Severity.Warning);
            }
            catch (Exception e)
            {
                // Catches every other exception, including the ArgumentException from an unknown
                // authentication name, so Get never throws to its caller.
                Logger.Log($"SNMPV3client::Get() - IP={m_printerIPEndPoint.Address}, OID={oid} SnmpException={e.Message}", Logger.Severity.Warning);
            }
            return value;
        }

        /// <summary>
        /// Sends all OIDs in one request. Entries the agent marks NoSuchInstance or NoSuchObject
        /// are kept as empty strings, so positions line up with the OIDs passed in. A request
        /// refused with a second report gives an empty list. An empty input still makes both
        /// network round trips.
        /// </summary>
        public List<string> GetList(List<string> oid)
        {
            List<Variable> vList = new List<Variable>();
            List<string> values = new List<string>();
            // Built before the try. A null list, or an OID string that ObjectIdentifier rejects,
            // throws to the caller instead of returning an empty list.
            for (int i = 0; i < oid.Count; i++)
            {
                Variable o = new Variable(new ObjectIdentifier(oid[i]));
                vList.Add(o);
            }

            try
            {
                // Same discovery-then-request sequence as Get, with all OIDs in one message. The
                // same vList is reused if a retry is needed.
                ReportMessage report = Messenger.GetNextDiscovery(SnmpType.GetRequestPdu).GetResponse(
                                    m_Timeout, m_printerIPEndPoint);

                ISnmpMessage response = new GetRequestMessage(VersionCode.V3, Messenger.NextMessageId,
                            Messenger.NextRequestId, new OctetString(_snmpV3Info.UserName),
                            new OctetString(string.IsNullOrWhiteSpace(m_contextName) ? string.Empty : m_contextName),
                            vList, GetPrivacyProvider(), Messenger.MaxMessageSize, report).GetResponse(
                            m_Timeout, m_printerIPEndPoint);

                if (response is ReportMessage)
                {
                    if (response.Pdu().Variables.Count == 0)
                        Logger.Log($"SNMPV3client::GetList() - IP={m_printerIPEndPoint.Address} wrong report message received", Logger.Severity.Warning);
                    else if (response.Pdu().Variables[0].Id != Messenger.NotInTimeWindow)
                        Logger.Log($"SNMPV3client::GetList() - IP={m_printerIPEndPoint.Address} error NotInTimeWindow", Logger.Severity.Warning);
                    // The retry sends the identical variable list, with new message and request
                    // IDs and the received report.
                    response = new GetRequestMessage(VersionCode.V3,
                            Messenger.NextMessageId, Messenger.NextRequestId,
                            new OctetString(_snmpV3Info.UserName), // authentication username
                            new OctetString(string.IsNullOrWhiteSpace(m_contextName) ? string.Empty : m_contextName),
                            vList, GetPrivacyProvider(), Messenger.MaxMessageSize, response).GetResponse(
                            m_Timeout, m_printerIPEndPoint);
                }
                else
                {
                    // An error status is only logged. The variables that come back are still
                    // copied below.
                    if (response.Pdu().ErrorStatus.ToInt32() != 0)
                        Logger.Log($"SNMPV3client::GetList() - IP={m_printerIPEndPoint.Address} error in response", Logger.Severity.Warning);
                }
                // Keeps the order of the response; a marker value becomes an empty string.
                for (int i = 0; !(response is ReportMessage) && i < response.Pdu().Variables.Count; i++)
                {
                    // Example: for OIDs [a, b, c] where b is absent, the result is [valueA, "",
                    // valueC].
                    string tmp = response.Pdu().Variables[i].Data.ToString();

                    if (tmp != "NoSuchInstance" && tmp != "NoSuchObject")
                        values.Add(tmp);
                    else
                        values.Add(string.Empty);
                }
            }
            catch (TimeoutException e)
            {
                Logger.Log($"SNMPV3client::GetList() - IP={m_printerIPEndPoint.Address}, TimeoutException={e.Message}", Logger.Severity.Warning);
            }
            catch (ErrorException e)
            {
                Logger.Log($"SNMPV3client::GetList() - IP={m_printerIPEndPoint.Address}, ErrorException={e.Message}", Logger.Severity.Warning);
            }
            catch (SnmpException e)
            {
                Logger.Log($"SNMPV3client::GetList() - IP={m_printerIPEndPoint.Address}, SnmpException={e.Message}", Logger.Severity.Warning);
            }
            // Values are added only after all network steps succeed, so a timeout or SNMP error
            // gives an empty list, never a partial one.
            return values;
        }

        public bool GetNext(ref SimpleOID simpleOID)
        {
            // Cleared first so that every false return, including one caused by an exception,
            // leaves data empty.
            simpleOID.data = string.Empty;

            try
            {
                // The discovery uses a Get PDU type even though the following request is a
                // GetNext. The report only supplies the engine details.
                ReportMessage report = Messenger.GetNextDiscovery(SnmpType.GetRequestPdu).GetResponse(
                            m_Timeout, m_printerIPEndPoint);

                // GetNext asks for the first OID after simpleOID.oid, so the agent answers with
                // the successor and its value, not the OID itself.
                ISnmpMessage response = new GetNextRequestMessage(VersionCode.V3, Messenger.NextMessageId,
                            Messenger.NextRequestId, new OctetString(_snmpV3Info.UserName),
                            new OctetString(string.IsNullOrWhiteSpace(m_contextName) ? string.Empty : m_contextName),
                            new List<Variable>() { new Variable(new ObjectIdentifier(simpleOID.oid)) },
                            GetPrivacyProvider(), Messenger.MaxMessageSize, report).GetResponse(
                            m_Timeout, m_printerIPEndPoint);

                if (response is ReportMessage)
                {
                    if (response.Pdu().Variables.Count == 0)
                        Logger.Log($"SNMPV3client::GetNext() - IP={m_printerIPEndPoint.Address}, OID={simpleOID.oid}, wrong report message received", Logger.Severity.Warning);
                    else if (response.Pdu().Variables[0].Id != Messenger.NotInTimeWindow)
                        Logger.Log($"SNMPV3client::GetNext() - IP={m_printerIPEndPoint.Address}, OID={simpleOID.oid}, error NotInTimeWindow", Logger.Severity.Warning);
                    response = new GetNextRequestMessage(VersionCode.V3, Messenger.NextMessageId,
                        Messenger.NextRequestId, new OctetString(_snmpV3Info.UserName),
                        new OctetString(string.IsNullOrWhiteSpace(m_contextName) ? string.Empty : m_contextName),
                        new List<Variable>() { new Variable(new ObjectIdentifier(simpleOID.oid)) },
                        GetPrivacyProvider(), Messenger.MaxMessageSize, response).GetResponse(
                        m_Timeout, m_printerIPEndPoint);
                }
                else
                {
                    if (response.Pdu().ErrorStatus.ToInt32() != 0)
                        Logger.Log($"SNMPV3client::GetNext() - IP={m_printerIPEndPoint.Address}, OID={simpleOID.oid}, error in response", Logger.Severity.Warning);
                }
                // Runs only for a real response, that is, not a second report, with at least one
                // variable.
                if (!(response is ReportMessage) && response.Pdu().Variables.Count >= 1)
                {
                    // Both fields are overwritten before the marker check, so even a false return
                    // can move oid forward and leave the marker text in data.
                    simpleOID.data = response.Pdu().Variables[0].Data.ToString();
                    simpleOID.oid = response.Pdu().Variables[0].Id.ToString();
                    // Example: walking from "1.3.6.1.2.1.1" returns true with oid set to
                    // "1.3.6.1.2.1.1.1.0" and data set to its value. Calling again continues from
                    // there.
                    if (simpleOID.data != "NoSuchInstance" && simpleOID.data != "NoSuchObject")
                        return true;
                }
            }
            catch (TimeoutException e)
            {
                Logger.Log($"SNMPV3client::GetNext() - IP={m_printerIPEndPoint.Address}, OID={simpleOID.oid}, TimeoutException={e.Message}", Logger.Severity.Warning);
            }
            catch (ErrorException e)
            {
                Logger.Log($"SNMPV3client::GetNext() - IP={m_printerIPEndPoint.Address}, OID={simpleOID.oid}, ErrorException={e.Message}", Logger.Severity.Warning);
            }
            catch (SnmpException e)
            {
                Logger.Log($"SNMPV3client::GetNext() - IP={m_printerIPEndPoint.Address}, OID={simpleOID.oid}, SnmpException={e.Message}", Logger.Severity.Warning);
            }
            // Also reached after a second report, an empty response, or a marker value. Exceptions
            // leave oid unchanged.
            return false;
        }

        /// <summary>
        /// Uses a GetBulk request with no non-repeaters and at most maxRepetitions (10) entries, so
        /// one call returns at most ten values following the OID, and only those inside its subtree.
        /// Only values are returned, without their OIDs.
        /// </summary>
        public List<string> GetBulk(string oid)
        {
            // Markers are skipped here, not kept as empty strings, so the list index does not
            // match a position in the subtree.
            List<string> values = new List<string>();
            try
            {
                // The discovery uses the GetBulk PDU type to match the request that follows.
                ReportMessage report = Messenger.GetNextDiscovery(SnmpType.GetBulkRequestPdu).GetResponse(
                                                m_Timeout, m_printerIPEndPoint);

                // Asks for up to maxRepetitions successors of the OID in one round trip. Reaching
                // the end of a longer table needs further calls that start from a later OID.
                ISnmpMessage response = new GetBulkRequestMessage(VersionCode.V3, Messenger.NextMessageId,
                            Messenger.NextRequestId, new OctetString(_snmpV3Info.UserName),
                            new OctetString(string.IsNullOrWhiteSpace(m_contextName) ? string.Empty : m_contextName),
                            nonRepeaters, maxRepetitions,
                            new List<Variable>() { new Variable(new ObjectIdentifier(oid)) },
                            GetPrivacyProvider(), Messenger.MaxMessageSize, report).GetResponse(
                            m_Timeout, m_printerIPEndPoint);

                if (response is ReportMessage)
                {
                    if (response.Pdu().Variables.Count == 0)
                        Logger.Log($"SNMPV3client::GetBulk() - IP={m_printerIPEndPoint.Address}, OID={oid}, wrong report message received", Logger.Severity.Warning);
                    else if (response.Pdu().Variables[0].Id != Messenger.NotInTimeWindow)
                        Logger.Log($"SNMPV3client::GetBulk() - IP={m_printerIPEndPoint.Address}, OID={oid}, error NotInTimeWindow", Logger.Severity.Warning);
                    response = new GetBulkRequestMessage(VersionCode.V3, Messenger.NextMessageId,
                        Messenger.NextRequestId, new OctetString(_snmpV3Info.UserName),
                        new OctetString(string.IsNullOrWhiteSpace(m_contextName) ? string.Empty : m_contextName),
                        nonRepeaters, maxRepetitions,
                        new List<Variable>() { new Variable(new ObjectIdentifier(oid)) },
                        GetPrivacyProvider(), Messenger.MaxMessageSize, response).GetResponse(
                        m_Timeout, m_printerIPEndPoint);
                }
                else
                {

                    if (response.Pdu().ErrorStatus.ToInt32() != 0)
                        Logger.Log($"SNMPV3client::GetBulk() - IP={m_printerIPEndPoint.Address}, OID={oid}, error in response", Logger.Severity.Warning);
                }
                // The values stop where the varbinds leave the requested subtree.
                for (int i = 0; !(response is ReportMessage) && i < response.Pdu().Variables.Count; i++)
                {
                    // The trailing dot keeps sibling branches out. For oid "1.3.6.1.2.1.2.2.1.2",
                    // "1.3.6.1.2.1.2.2.1.2.1" is kept, but "1.3.6.1.2.1.2.2.1.20.1" and
                    // "1.3.6.1.2.1.2.2.1.3.1" end the loop. The first entry outside the subtree
                    // stops the loop, so no later entry is read.
                    if (!response.Pdu().Variables[i].Id.ToString().StartsWith(oid + "."))
                        break;
                    string tmp = response.Pdu().Variables[i].Data.ToString();

                    // A marker inside the subtree is skipped, but the loop continues with the next
                    // entry.
                    if (tmp != "NoSuchInstance" && tmp != "NoSuchObject")
                        values.Add(tmp);
                }
            }
            catch (TimeoutException e)
            {
                Logger.Log($"SNMPV3client::GetBulk() - IP={m_printerIPEndPoint.Address}, OID={oid}, TimeoutException={e.Message}", Logger.Severity.Warning);
            }
            catch (ErrorException e)
            {
                Logger.Log($"SNMPV3client::GetBulk() - IP={m_printerIPEndPoint.Address}, OID={oid}, ErrorException={e.Message}", Logger.Severity.Warning);
            }
            catch (SnmpException e)
            {
                Logger.Log($"SNMPV3client::GetBulk() - IP={m_printerIPEndPoint.Address}, OID={oid}, SnmpException={e.Message}", Logger.Severity.Warning);
            }
            return values;
        }

        /// <summary>
        /// Writes all variables in one request. Success only means that a response, not a report,
        /// brought back at least as many variables as were sent. The error status is logged but
        /// does not affect the result.
        /// </summary>
        public bool Set(List<Variable> vList)
        {
            try
            {
                // The discovery uses a Get PDU type. The report only supplies the engine details
                // for the SetRequest.
                ReportMessage report = Messenger.GetNextDiscovery(SnmpType.GetRequestPdu)
                                            .GetResponse(m_Timeout, m_printerIPEndPoint);

                // The variables are sent with the data types they already carry. This overload
                // does not convert them.
                ISnmpMessage response = new SetRequestMessage(VersionCode.V3, Messenger.NextMessageId, Messenger.NextRequestId,
                                                              new OctetString(_snmpV3Info.UserName),
                                                              new OctetString(string.IsNullOrWhiteSpace(m_contextName) ? string.Empty : m_contextName),
                                                              vList, GetPrivacyProvider(),
                                                              Messenger.MaxMessageSize, report)
                                        .GetResponse(m_Timeout, m_printerIPEndPoint);

                if (response is ReportMessage)
                {
                    if (response.Pdu().Variables.Count == 0)
                    {
                        Logger.Log($"SNMPV3client::Set() - IP={m_printerIPEndPoint.Address}, wrong report message received", Logger.Severity.Warning);
                    }
                    else if (response.Pdu().Variables[0].Id != Messenger.NotInTimeWindow)
                    {
                        Logger.Log($"SNMPV3client::Set() - IP={m_printerIPEndPoint.Address}, error NotInTimeWindow", Logger.Severity.Warning);
                    }

                    response = new SetRequestMessage(VersionCode.V3, Messenger.NextMessageId, Messenger.NextRequestId,
                                                     new OctetString(_snmpV3Info.UserName),
                                                     new OctetString(string.IsNullOrWhiteSpace(m_contextName) ? string.Empty : m_contextName),
                                                     vList, GetPrivacyProvider(),
                                                     Messenger.MaxMessageSize, response).GetResponse(m_Timeout, m_printerIPEndPoint);
                    // Checked right after the retry; a second report means the write was refused.
                    // The same test is repeated below for the non-report path.
                    if (!(response is ReportMessage) && response.Pdu().Variables.Count >= vList.Count)
                        return true;
                }
                else
                {
                    if (response.Pdu().ErrorStatus.ToInt32() != 0)
                    {
                        Logger.Log($"SNMPV3client::Set() - IP={m_printerIPEndPoint.Address}, error in response", Logger.Severity.Warning);
                    }
                }
                // Example: sending 2 variables and getting a response with 2 gives true even if
                // the error status was nonzero. An empty vList gives true for any response that is
                // not a report.
                if (!(response is ReportMessage) && response.Pdu().Variables.Count >= vList.Count)
                    return true;
            }
            catch (TimeoutException e)
            {
                Logger.Log($"SNMPV3client::Set() - IP={m_printerIPEndPoint.Address}, TimeoutException={e.Message}", Logger.Severity.Warning);
            }
            catch (ErrorException e)
            {
                Logger.Log($"SNMPV3client::Set() - IP={m_printerIPEndPoint.Address}, ErrorException={e.Message}", Logger.Severity.Warning);
            }
            catch (SnmpException e)
            {
                Logger.Log($"SNMPV3client::Set() - IP={m_printerIPEndPoint.Address}, SnmpException={e.Message}", Logger.Severity.Warning);
            }
            // Reached after a second report, after too few variables, or after a logged exception.
            return false;
        }

        /// <summary>
        /// Always writes the value as an octet string, so the OID must accept a string type.
        /// Returns true when a response, not a report, carries at least one variable.
        /// </summary>
        public bool Set(string oid, string value)
        {
            try
            {
                // Same sequence as the list overload, with one variable built from the two
                // strings.
                ReportMessage report = Messenger.GetNextDiscovery(SnmpType.GetRequestPdu)
                                            .GetResponse(m_Timeout, m_printerIPEndPoint);

                // The value is wrapped in an OctetString, so an OID whose agent type is, for
                // example, an integer is sent a string.
                ISnmpMessage response = new SetRequestMessage(VersionCode.V3, Messenger.NextMessageId,
                                                              Messenger.NextRequestId,
                                                              new OctetString(_snmpV3Info.UserName),
                                                              new OctetString(string.IsNullOrWhiteSpace(m_contextName) ? string.Empty : m_contextName),
                                                              new List<Variable>() { new Variable(new ObjectIdentifier(oid), new OctetString(value)) },
                                                              GetPrivacyProvider(),
                                                              Messenger.MaxMessageSize, report).GetResponse(m_Timeout, m_printerIPEndPoint);

                if (response is ReportMessage)
                {
                    if (response.Pdu().Variables.Count == 0)
                    {
                        Logger.Log($"SNMPV3client::Set() - IP={m_printerIPEndPoint.Address}, OID={oid}, value={value} wrong report message received", Logger.Severity.Warning);
                    }
                    else if (response.Pdu().Variables[0].Id != Messenger.NotInTimeWindow)
                    {
                        Logger.Log($"SNMPV3client::Set() - IP={m_printerIPEndPoint.Address}, OID={oid}, value={value} error NotInTimeWindow", Logger.Severity.Warning);
                    }

                    response = new SetRequestMessage(VersionCode.V3, Messenger.NextMessageId, Messenger.NextRequestId,
                                                     new OctetString(_snmpV3Info.UserName),
                                                     new OctetString(string.IsNullOrWhiteSpace(m_contextName) ? string.Empty : m_contextName),
                                                     new List<Variable>() { new Variable(new ObjectIdentifier(oid), new OctetString(value)) },
                                                     GetPrivacyProvider(),
                                                     Messenger.MaxMessageSize, response).GetResponse(m_Timeout, m_printerIPEndPoint);
                }
                else
                {
                    if (response.Pdu().ErrorStatus.ToInt32() != 0)
                    {
                        Logger.Log($"SNMPV3client::Set() - IP={m_printerIPEndPoint.Address}, OID={oid}, value={value} error in response", Logger.Severity.Warning);
                    }
                }
                // Success does not depend on the error status, which is only logged above.
                if (!(response is ReportMessage) && response.Pdu().Variables.Count >= 1)
                    return true;
            }
            catch (TimeoutException e)
            {
                Logger.Log($"SNMPV3client::Set() - IP={m_printerIPEndPoint.Address}, OID={oid}, value={value} TimeoutException={e.Message}", Logger.Severity.Warning);
            }
            catch (ErrorException e)
            {
                Logger.Log($"SNMPV3client::Set() - IP={m_printerIPEndPoint.Address}, OID={oid}, value={value} ErrorException={e.Message}", Logger.Severity.Warning);
            }
            catch (SnmpException e)
            {
                Logger.Log($"SNMPV3client::Set() - IP={m_printerIPEndPoint.Address}, OID={oid}, value={value} SnmpException={e.Message}", Logger.Severity.Warning);
            }
            return false;
        }
    }
}

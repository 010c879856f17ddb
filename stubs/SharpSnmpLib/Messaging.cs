// Stand-in for the Lextm.SharpSnmpLib library (not served by any registry here), written from
// FMUSnmpUtil's calls: SNMP v2c and v3 messages sent over UDP, their answers, and discovery.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging
{
    public class ErrorException : SnmpException
    {
        public ErrorException(string message) : base(message) { }
    }

    public class TimeoutException : SnmpException
    {
        public TimeoutException(string message) : base(message) { }
    }

    public interface ISnmpPdu
    {
        SnmpType TypeCode { get; }
        Integer32 RequestId { get; }
        Integer32 ErrorStatus { get; }
        Integer32 ErrorIndex { get; }
        IList<Variable> Variables { get; }
    }

    public interface ISnmpMessage
    {
        VersionCode Version { get; }
        ISnmpPdu Pdu();
    }

    internal sealed class Pdu : ISnmpPdu
    {
        public Pdu(SnmpType type, int requestId, int errorStatus, int errorIndex, IList<Variable> variables)
        {
            TypeCode = type;
            RequestId = new Integer32(requestId);
            ErrorStatus = new Integer32(errorStatus);
            ErrorIndex = new Integer32(errorIndex);
            Variables = variables;
        }

        public SnmpType TypeCode { get; }
        public Integer32 RequestId { get; }
        public Integer32 ErrorStatus { get; }
        public Integer32 ErrorIndex { get; }
        public IList<Variable> Variables { get; }

        public byte[] ToBytes()
        {
            byte[] bindings = Ber.Sequence(0x30, Variables.Select(v => Ber.Sequence(0x30, v.Id.ToBytes(), v.Data.ToBytes())).ToArray());
            return Ber.Sequence((int)TypeCode, Ber.Integer(RequestId.ToInt32()), Ber.Integer(ErrorStatus.ToInt32()), Ber.Integer(ErrorIndex.ToInt32()), bindings);
        }

        public static Pdu Decode(byte[] buf, ref int pos)
        {
            int tag = Ber.Read(buf, ref pos, out int start, out int length);
            int p = start;
            int requestId = (int)Ber.ReadInteger(buf, ref p);
            int status = (int)Ber.ReadInteger(buf, ref p);
            int index = (int)Ber.ReadInteger(buf, ref p);
            Ber.Read(buf, ref p, out int listStart, out int listLength);
            var variables = new List<Variable>();
            for (int q = listStart; q < listStart + listLength;)
            {
                Ber.Read(buf, ref q, out int vbStart, out int vbLength);
                int r = vbStart;
                ISnmpData id = Ber.DecodeValue(buf, ref r);
                ISnmpData data = Ber.DecodeValue(buf, ref r);
                variables.Add(new Variable((ObjectIdentifier)id, data));
            }
            return new Pdu((SnmpType)tag, requestId, status, index, variables);
        }
    }

    /// <summary>
    /// The engine values an SNMPv3 agent reports about itself (RFC 3414 2.2).
    /// </summary>
    internal sealed class SecurityParameters
    {
        public byte[] EngineId = new byte[0];
        public int Boots;
        public int Time;
        public byte[] UserName = new byte[0];
        public byte[] AuthenticationParameters = new byte[0];
        public byte[] PrivacyParameters = new byte[0];
        /// <summary>Where the authentication parameters' content starts in the received message.</summary>
        public int AuthenticationOffset = -1;
    }

    /// <summary>
    /// An answer from an agent: a response, or a report of the SNMPv3 engine.
    /// </summary>
    public class ResponseMessage : ISnmpMessage
    {
        private readonly ISnmpPdu _pdu;

        internal ResponseMessage(VersionCode version, int messageId, ISnmpPdu pdu, SecurityParameters security)
        {
            Version = version;
            MessageId = messageId;
            _pdu = pdu;
            Security = security;
        }

        public VersionCode Version { get; }
        internal int MessageId { get; }
        internal SecurityParameters Security { get; }
        public ISnmpPdu Pdu() => _pdu;

        /// <summary>
        /// Decodes an answer; for SNMPv3 it checks the digest and decrypts with the request's
        /// privacy provider (null: no keys, as for discovery).
        /// </summary>
        internal static ResponseMessage Decode(byte[] buf, IPrivacyProvider privacy)
        {
            int pos = 0;
            Ber.Read(buf, ref pos, out int start, out int length);
            int p = start;
            long version = Ber.ReadInteger(buf, ref p);
            if (version != 3)
            {
                Ber.ReadOctets(buf, ref p);
                return new ResponseMessage((VersionCode)version, 0, Messaging.Pdu.Decode(buf, ref p), null);
            }

            Ber.Read(buf, ref p, out int globalStart, out int globalLength);
            int g = globalStart;
            int messageId = (int)Ber.ReadInteger(buf, ref g);
            Ber.ReadInteger(buf, ref g);
            byte[] flags = Ber.ReadOctets(buf, ref g);

            Ber.Read(buf, ref p, out int secStart, out int secLength);
            var security = new SecurityParameters();
            int s = secStart;
            Ber.Read(buf, ref s, out int seqStart, out int seqLength);
            s = seqStart;
            security.EngineId = Ber.ReadOctets(buf, ref s);
            security.Boots = (int)Ber.ReadInteger(buf, ref s);
            security.Time = (int)Ber.ReadInteger(buf, ref s);
            security.UserName = Ber.ReadOctets(buf, ref s);
            Ber.Read(buf, ref s, out int authStart, out int authLength);
            security.AuthenticationParameters = Ber.Slice(buf, authStart, authLength);
            security.AuthenticationOffset = authStart;
            security.PrivacyParameters = Ber.ReadOctets(buf, ref s);

            bool authenticated = flags.Length > 0 && (flags[0] & 1) != 0;
            bool encrypted = flags.Length > 0 && (flags[0] & 2) != 0;
            if (authenticated && privacy != null && privacy.AuthenticationProvider.KeyLength > 0)
            {
                byte[] copy = (byte[])buf.Clone();
                for (int i = 0; i < authLength; i++) copy[authStart + i] = 0;
                byte[] digest = privacy.AuthenticationProvider.ComputeHash(copy, security.EngineId);
                if (!digest.SequenceEqual(security.AuthenticationParameters))
                {
                    throw new SnmpException("authentication failure: wrong digest in the answer");
                }
            }

            byte[] scoped = buf;
            int sp = p;
            if (encrypted)
            {
                if (privacy == null || !privacy.Encrypts) throw new SnmpException("encrypted answer without privacy keys");
                byte[] cipher = Ber.ReadOctets(buf, ref sp);
                scoped = privacy.Decrypt(cipher, security.EngineId, security.Boots, security.Time, security.PrivacyParameters);
                sp = 0;
            }
            Ber.Read(scoped, ref sp, out int scopedStart, out int scopedLength);
            int q = scopedStart;
            Ber.ReadOctets(scoped, ref q);
            Ber.ReadOctets(scoped, ref q);
            Pdu pdu = Messaging.Pdu.Decode(scoped, ref q);
            if (pdu.TypeCode == SnmpType.ReportPdu)
            {
                return new ReportMessage(messageId, pdu, security);
            }
            return new ResponseMessage(VersionCode.V3, messageId, pdu, security);
        }
    }

    /// <summary>
    /// ReportMessage derives from ResponseMessage only in this stub, so a check or cast for
    /// ResponseMessage also matches reports; in SharpSnmpLib the two are separate sealed classes
    /// that each implement ISnmpMessage.
    /// </summary>
    public sealed class ReportMessage : ResponseMessage
    {
        internal ReportMessage(int messageId, ISnmpPdu pdu, SecurityParameters security)
            : base(VersionCode.V3, messageId, pdu, security) { }
    }

    /// <summary>
    /// A request: SNMPv2c with a community, or SNMPv3 with a user, a context and the engine values
    /// of an earlier report. GetResponse sends it and waits for the answer that matches it.
    /// </summary>
    public abstract class RequestMessage : ISnmpMessage
    {
        private static readonly ObjectIdentifier UnknownEngineIds = new ObjectIdentifier("1.3.6.1.6.3.15.1.1.4.0");

        private readonly Pdu _pdu;
        private readonly byte[] _community;
        private readonly int _messageId;
        private readonly byte[] _userName;
        private readonly byte[] _contextName;
        private readonly IPrivacyProvider _privacy;
        private readonly int _maxMessageSize;
        private readonly SecurityParameters _engine;

        protected RequestMessage(SnmpType type, int requestId, VersionCode version, OctetString community, int field1, int field2, IList<Variable> variables)
        {
            if (version == VersionCode.V3) throw new ArgumentException("SNMPv3 needs a user", nameof(version));
            Version = version;
            _community = community.GetRaw();
            _pdu = new Pdu(type, requestId, field1, field2, variables.ToList());
        }

        protected RequestMessage(SnmpType type, VersionCode version, int messageId, int requestId, OctetString userName, OctetString contextName,
            int field1, int field2, IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report)
        {
            if (version != VersionCode.V3) throw new ArgumentException("only SNMPv3 has a user", nameof(version));
            ResponseMessage engine = report as ResponseMessage;
            if (engine == null || engine.Security == null) throw new ArgumentException("an SNMPv3 report is needed", nameof(report));
            if (privacy == null) throw new ArgumentNullException(nameof(privacy));
            Version = version;
            _messageId = messageId;
            _userName = userName.GetRaw();
            _contextName = contextName.GetRaw();
            _privacy = privacy;
            _maxMessageSize = maxMessageSize;
            _engine = engine.Security;
            _pdu = new Pdu(type, requestId, field1, field2, variables.ToList());
        }

        internal RequestMessage(int messageId, SnmpType type)
        {
            Version = VersionCode.V3;
            _messageId = messageId;
            _userName = new byte[0];
            _contextName = new byte[0];
            _maxMessageSize = Messenger.MaxMessageSize;
            _engine = new SecurityParameters();
            _pdu = new Pdu(type, Messenger.NextRequestId, 0, 0, new List<Variable>());
        }

        public VersionCode Version { get; }
        public ISnmpPdu Pdu() => _pdu;

        internal byte[] ToBytes()
        {
            if (Version != VersionCode.V3)
            {
                return Ber.Sequence(0x30, Ber.Integer((int)Version), Ber.Octets(_community), _pdu.ToBytes());
            }

            IAuthenticationProvider auth = _privacy?.AuthenticationProvider ?? DefaultAuthenticationProvider.Instance;
            bool authenticated = auth.KeyLength > 0;
            bool encrypted = _privacy != null && _privacy.Encrypts;
            byte flags = (byte)(4 | (authenticated ? 1 : 0) | (encrypted ? 2 : 0));

            byte[] scoped = Ber.Sequence(0x30, Ber.Octets(_engine.EngineId), Ber.Octets(_contextName), _pdu.ToBytes());
            byte[] privacyParameters = new byte[0];
            byte[] data = encrypted
                ? Ber.Octets(_privacy.Encrypt(scoped, _engine.EngineId, _engine.Boots, _engine.Time, out privacyParameters))
                : scoped;

            byte[] version = Ber.Integer(3);
            byte[] global = Ber.Sequence(0x30, Ber.Integer(_messageId), Ber.Integer(_maxMessageSize), Ber.Octets(new[] { flags }), Ber.Integer(3));
            byte[] engineId = Ber.Octets(_engine.EngineId);
            byte[] boots = Ber.Integer(_engine.Boots);
            byte[] time = Ber.Integer(_engine.Time);
            byte[] user = Ber.Octets(_userName);
            byte[] authParameters = Ber.Octets(new byte[authenticated ? 12 : 0]);
            byte[] securityContent = engineId.Concat(boots).Concat(time).Concat(user).Concat(authParameters).Concat(Ber.Octets(privacyParameters)).ToArray();
            byte[] securitySequence = Ber.Tlv(0x30, securityContent);
            byte[] security = Ber.Octets(securitySequence);
            byte[] content = version.Concat(global).Concat(security).Concat(data).ToArray();
            byte[] message = Ber.Tlv(0x30, content);

            if (authenticated)
            {
                int offset = (message.Length - content.Length) + version.Length + global.Length + (security.Length - securitySequence.Length)
                    + (securitySequence.Length - securityContent.Length) + engineId.Length + boots.Length + time.Length + user.Length + 2;
                byte[] digest = auth.ComputeHash(message, _engine.EngineId);
                Array.Copy(digest, 0, message, offset, 12);
            }
            return message;
        }

        private bool Matches(ResponseMessage answer)
        {
            return Version == VersionCode.V3 ? answer.MessageId == _messageId : answer.Pdu().RequestId.ToInt32() == _pdu.RequestId.ToInt32();
        }

        public ISnmpMessage GetResponse(int timeout, IPEndPoint receiver)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeout);
            using (var socket = new Socket(receiver.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                var buffer = new byte[65536];
                try
                {
                    socket.Connect(receiver);
                    socket.Send(ToBytes());
                    while (true)
                    {
                        long remaining = (long)(deadline - DateTime.UtcNow).TotalMilliseconds;
                        int count = 0;
                        if (remaining > 0)
                        {
                            // A blocking receive, so an error the network reports (port or host
                            // unreachable) ends the wait at once.
                            socket.ReceiveTimeout = (int)Math.Max(1, remaining);
                            try
                            {
                                count = socket.Receive(buffer);
                            }
                            catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut || e.SocketErrorCode == SocketError.WouldBlock)
                            {
                                remaining = 0;
                            }
                        }
                        if (remaining <= 0)
                        {
                            throw new TimeoutException(string.Format("no answer from {0} within {1} ms", receiver, timeout));
                        }
                        ResponseMessage answer;
                        try
                        {
                            answer = ResponseMessage.Decode(Ber.Slice(buffer, 0, count), _privacy);
                        }
                        catch (SnmpException) when (Version != VersionCode.V3)
                        {
                            continue;
                        }
                        if (!Matches(answer))
                        {
                            continue;
                        }
                        if (answer is ReportMessage && answer.Pdu().Variables.Count > 0 && _privacy != null)
                        {
                            ObjectIdentifier reported = answer.Pdu().Variables[0].Id;
                            if (reported != Messenger.NotInTimeWindow && reported != UnknownEngineIds)
                            {
                                throw new SnmpException("the agent refused the request: report " + reported);
                            }
                        }
                        return answer;
                    }
                }
                catch (SocketException e)
                {
                    throw new SnmpException(string.Format("{0} refused the request: {1}", receiver, e.Message), e);
                }
            }
        }
    }

    public sealed class GetRequestMessage : RequestMessage
    {
        public GetRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
            : base(SnmpType.GetRequestPdu, requestId, version, community, 0, 0, variables) { }

        public GetRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, OctetString contextName,
            IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report)
            : base(SnmpType.GetRequestPdu, version, messageId, requestId, userName, contextName, 0, 0, variables, privacy, maxMessageSize, report) { }
    }

    public sealed class SetRequestMessage : RequestMessage
    {
        public SetRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
            : base(SnmpType.SetRequestPdu, requestId, version, community, 0, 0, variables) { }

        public SetRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, OctetString contextName,
            IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report)
            : base(SnmpType.SetRequestPdu, version, messageId, requestId, userName, contextName, 0, 0, variables, privacy, maxMessageSize, report) { }
    }

    public sealed class GetNextRequestMessage : RequestMessage
    {
        public GetNextRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
            : base(SnmpType.GetNextRequestPdu, requestId, version, community, 0, 0, variables) { }

        public GetNextRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, OctetString contextName,
            IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report)
            : base(SnmpType.GetNextRequestPdu, version, messageId, requestId, userName, contextName, 0, 0, variables, privacy, maxMessageSize, report) { }
    }

    public sealed class GetBulkRequestMessage : RequestMessage
    {
        public GetBulkRequestMessage(int requestId, VersionCode version, OctetString community, int nonRepeaters, int maxRepetitions, IList<Variable> variables)
            : base(SnmpType.GetBulkRequestPdu, requestId, version, community, nonRepeaters, maxRepetitions, variables) { }

        public GetBulkRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, OctetString contextName,
            int nonRepeaters, int maxRepetitions, IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report)
            : base(SnmpType.GetBulkRequestPdu, version, messageId, requestId, userName, contextName, nonRepeaters, maxRepetitions, variables, privacy, maxMessageSize, report) { }
    }

    /// <summary>
    /// SNMPv3 engine discovery (RFC 3414 4): an unauthenticated request with no engine ID, which
    /// the agent answers with a report carrying its engine ID, boots and time.
    /// </summary>
    public sealed class Discovery : RequestMessage
    {
        internal Discovery(int messageId, SnmpType type) : base(messageId, type)
        {
            MessageIdForMatch = messageId;
        }

        internal int MessageIdForMatch { get; }

        public new ReportMessage GetResponse(int timeout, IPEndPoint receiver)
        {
            ReportMessage report = base.GetResponse(timeout, receiver) as ReportMessage;
            if (report == null) throw new SnmpException("the agent answered discovery without a report");
            return report;
        }
    }

    public static class Messenger
    {
        private static int _messageId = new Random().Next(1, 1 << 24);
        private static int _requestId = new Random().Next(1, 1 << 24);

        public static int NextMessageId => Interlocked.Increment(ref _messageId);
        public static int NextRequestId => Interlocked.Increment(ref _requestId);
        public static int MaxMessageSize => 65507;

        /// <summary>usmStatsNotInTimeWindows.0</summary>
        public static ObjectIdentifier NotInTimeWindow { get; } = new ObjectIdentifier("1.3.6.1.6.3.15.1.1.2.0");

        public static Discovery GetNextDiscovery(SnmpType type) => new Discovery(NextMessageId, type);

        public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout)
        {
            return Checked(new GetRequestMessage(NextRequestId, version, community, variables).GetResponse(timeout, endpoint));
        }

        public static IList<Variable> Set(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout)
        {
            return Checked(new SetRequestMessage(NextRequestId, version, community, variables).GetResponse(timeout, endpoint));
        }

        private static IList<Variable> Checked(ISnmpMessage response)
        {
            ISnmpPdu pdu = response.Pdu();
            if (pdu.ErrorStatus.ToInt32() != 0)
            {
                throw new ErrorException(string.Format("error status {0} at index {1}", pdu.ErrorStatus, pdu.ErrorIndex));
            }
            return pdu.Variables;
        }
    }

    /// <summary>
    /// In this stub the event arguments carry only the agent's endpoint; the library's
    /// AgentFoundEventArgs also carries the variable the agent answered with.
    /// </summary>
    public sealed class AgentFoundEventArgs : EventArgs
    {
        public AgentFoundEventArgs(IPEndPoint agent)
        {
            Agent = agent;
        }

        public IPEndPoint Agent { get; }
    }

    public sealed class Discoverer
    {
        public event EventHandler<AgentFoundEventArgs> AgentFound;

        /// <summary>
        /// Sends one request to the (broadcast) endpoint: a v2c get of sysObjectID.0 with the
        /// community, or SNMPv3 engine discovery when the community is null. Raises AgentFound once
        /// for each agent that answers within the interval, then returns.
        /// </summary>
        public void Discover(VersionCode version, IPEndPoint broadcastAddress, OctetString community, int interval)
        {
            // In this stub a null community selects SNMPv3 discovery and a V3 version with a
            // community sends a v2c get; the library's Discoverer picks discovery by the version
            // argument instead.
            RequestMessage request = community == null
                ? (RequestMessage)Messenger.GetNextDiscovery(SnmpType.GetRequestPdu)
                : new GetRequestMessage(Messenger.NextRequestId, version == VersionCode.V3 ? VersionCode.V2 : version, community,
                    new List<Variable> { new Variable(new ObjectIdentifier("1.3.6.1.2.1.1.2.0")) });
            int wanted = community == null ? ((Discovery)request).MessageIdForMatch : request.Pdu().RequestId.ToInt32();
            var found = new HashSet<IPAddress>();
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(interval);
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.EnableBroadcast = true;
                socket.Bind(new IPEndPoint(IPAddress.Any, 0));
                socket.SendTo(request.ToBytes(), broadcastAddress);
                var buffer = new byte[65536];
                while (true)
                {
                    long remaining = (long)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (remaining <= 0 || !socket.Poll((int)(remaining * 1000), SelectMode.SelectRead))
                    {
                        return;
                    }
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int count;
                    try
                    {
                        count = socket.ReceiveFrom(buffer, ref from);
                    }
                    catch (SocketException)
                    {
                        continue;
                    }
                    try
                    {
                        ResponseMessage answer = ResponseMessage.Decode(Ber.Slice(buffer, 0, count), null);
                        int id = community == null ? answer.MessageId : answer.Pdu().RequestId.ToInt32();
                        if (id != wanted || !found.Add(((IPEndPoint)from).Address))
                        {
                            continue;
                        }
                    }
                    catch (SnmpException)
                    {
                        continue;
                    }
                    AgentFound?.Invoke(this, new AgentFoundEventArgs((IPEndPoint)from));
                }
            }
        }
    }
}

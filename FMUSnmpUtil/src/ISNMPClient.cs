using FMUDataModel;
using System;
using System.Collections.Generic;

namespace FMUSnmpUtil
{
    /// <summary>
    /// DEVICES_FOUND is the only value raised by the v2 client's discovery.
    /// </summary>
    public enum DiscoveryCallbackType
    {
        DEVICES_FOUND,
        DISCOVERY_COMPLETE,
        WALKUP_DEVICES_FOUND
    }

    /// <summary>
    /// Signals event when devices are found during SNMP discovery on the network
    /// </summary>
    public delegate void DiscoveryCallbackDelegate(DiscoveryCallbackType eType, PrintingDevice pDeviceFound);

    /// <summary>
    /// Used with GetNext: oid goes in as the starting point and comes back as the OID actually
    /// returned, with data holding its value as text.
    /// </summary>
    public struct SimpleOID
    {
        public string oid;
        public string data;
    }

    /// <summary>
    /// Interface for performing SNMP operations on the Printer
    /// </summary>
    public interface ISNMPClient
    {
        /// <summary>
        /// Initiliazer for SNMPClient
        /// </summary>
        /// <returns>true for success else false</returns>

        bool Initialize();

        /// <summary>
        /// Allows the caller to register a function to handle the discovery messages
        /// </summary>
        /// <param name="oDelegate"></param>
        void Initialize(DiscoveryCallbackDelegate oDelegate);

        /// <summary>
        /// Performs a single get on specified OID
        /// </summary>
        /// <param name="oid">Object ID of the element witch data is required</param>
        /// <returns>value of the OID specified (as a string)</returns>
        string Get(string oid);
        /// <summary>
        /// Performs a get-many on the object IDs contained in a list.
        /// </summary>
        /// <param name="oid"></param>
        /// <returns> a list of objects contianing all the non-null results </returns>

        List<string> GetList(List<string> oid);

        /// <summary>
        /// Performs a get_next on specified OID 
        /// </summary>
        /// <param name="simpleOID">Structure containing OID & result</param>
        /// <returns>true if a value was found for the next OID else false</returns>
        bool GetNext(ref SimpleOID simpleOID);


        /// <summary>
        /// Performs a get bulk on specified OID 
        /// </summary>
        /// <param name="oid">OID to get bulk</param>
        /// <returns>List of the values found </returns>
        List<string> GetBulk(string oid);


         /// <summary>
         /// Writes the value as a string, returning true when the agent answered with at least one
         /// varbind; failures are logged and yield false.
         /// </summary>
         bool Set(string oid, string value);

        /// <summary>
        /// Performs a set on list of Object IDs with corresponding data in the Variables.
        /// The data type for each Object (Variable) needs to be explicitly set based on those advertised in the printer's MIBs
        /// </summary>
        /// <param name="list"></param>
        bool Set(List<Lextm.SharpSnmpLib.Variable> list);

        /// <summary>
        /// Discover specified device information on a SNMP based network
        /// </summary>
        /// <param name="sNMPV3Info">SNMPv3 enabled discovery parameters</param>
        bool Discover(SNMPV3Info sNMPV3Info = null);
        bool Exit();
    }
}

using FMUDataModel;
using FMUSnmpUtil;
using System;
using System.Collections.Generic;

namespace FMUController
{
	/// <summary>
	/// This class maintains the persistence of the printers added with
	/// display name and the IP address. This class will be responsible
	/// for creation of the physical file and reading it during startup.
	/// </summary>
	class PersistentPrinters : IDisposable, IPersistentPrinters
	{

		#region Constructor/Destructor

		/// <summary>
		/// read the contents and create the printer objects.
		/// </summary>
		public PersistentPrinters(SNMPV3Info snmpV3Info)
		{
			_persistent = new PersistentStore<PrinterListData>();
			_persistent.FileName = "PersistentPrinters.dat";
			_printerListData = new PrinterListData();

			PrinterListData tempList = _persistent.Read();
			if (tempList != null)
			{
				_printerListData = tempList;
			}

			VerifyAddedPrinters(snmpV3Info);
		}
		~PersistentPrinters()
		{
			Dispose();
		}
		#endregion

		#region Public Methods

		/// <summary>
		/// A printer whose IP address is already in the list is not added again,
		/// otherwise it will be added in the printer list in persistent store.
		/// </summary>
		/// <param name="pPrinter"></param>
		/// <returns>true if the printer was added, false for a duplicate</returns>
		public bool AddPrinter(ref PrinterData pPrinter)
		{
			foreach(var printer in _printerListData)
			{
				if (printer.IPAddress.Equals(pPrinter.IPAddress))
				{
					Logger.Log("Trying to add the duplicate printer", Logger.Severity.Info);
					return false;
				}
			}
			_printerListData.Add(pPrinter);

			return true;
		}

		/// <summary>
		/// This method will get the printer list in persistent store
		/// </summary>
		public PrinterListData GetPersistentPrinterList()
		{
			return _printerListData;
		}

		/// <summary>
		/// This method is to remove the printer
		/// </summary>
		public bool RemovePrinter(ref PrinterData printer)
		{
			return _printerListData.Remove(printer);
		}

		public void UpdateFontListData(string pIPAddress, FontListData pFontList)
		{
			_printerListData.UpdateFontListInPrinterData(pIPAddress, pFontList);
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Method to verify each printer of the persistent printer list,
		/// For those printers which are not responding,
		/// we will remove that from the list.
		/// </summary>
		private void VerifyAddedPrinters(SNMPV3Info snmpV3Info)
		{
			if (_printerListData != null)
			{
				for (int i = 0; i < _printerListData.Count; i++)
				{
					PrinterData pPrinter = _printerListData[i];
					//Test connection for the added printer
					DeviceDiscovery deviceDiscovery = new DeviceDiscovery(snmpV3Info, 30000, "public");
					PrintingDevice printingDevice = new PrintingDevice(pPrinter.IPAddress, snmpV3Info, 30000, "public");
					bool isSuccess = deviceDiscovery.VerifyPrinterIP(ref printingDevice);
					if (!isSuccess)
					{
						Logger.Log(pPrinter.IPAddress + "This printer can't be traced, hence removing from Persistent Printer list", Logger.Severity.Info);
						_printerListData.RemoveAt(i);
						i--;
					}
				}
			}
		}

		#endregion

		#region Public method

		public void Dispose()
		{
			// we properly update all into file
			_persistent.Write(_printerListData);
			GC.SuppressFinalize(this);
		}

		#endregion

		#region Member Variables

		private IPersistentStore<PrinterListData> _persistent;
		private PrinterListData _printerListData;

		#endregion

	}
}

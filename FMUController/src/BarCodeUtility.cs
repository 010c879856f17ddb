/*
 * Installs, removes and test-prints a barcode resource on a printer by sending script files from a
 * Scripts folder through BarcodeHelper, and keeps a record of which printer ports have it
 * installed. The port key comes from GetDevicePrinterPort, so it is the IP address for network
 * printers and the port name otherwise. Install and Delete change the record only when the job was
 * sent successfully, and TestPrint consults that record before sending anything.
 */
using FMUDataModel;
using System.IO;

namespace FMUController
{
	public class BarCodeUtility : IBarCodeUtility
	{
		#region Member Variables
		/// <summary>
		/// Per-port install record: IsInstalled reads it, Install adds to it and Delete removes
		/// from it.
		/// </summary>
		IBarcodeData _barCodeData;

		#endregion

		#region Constructor

		public BarCodeUtility()
		{
			_barCodeData = new BarcodeRegistryData();
		}

		#endregion

		#region Public Functions

		public bool IsInstalled(PrinterData pPrinterData)
		{
			bool retValue = false;
			string strDevicePrinterPort;

			strDevicePrinterPort = BarcodeHelper.GetDevicePrinterPort(pPrinterData);
			// An empty port means neither an IP address nor a port name was set, so the method
			// answers false without consulting the record.
			if (strDevicePrinterPort.Length <= 0)
			{
				return retValue;
			}
			retValue = _barCodeData.IsInstalled(strDevicePrinterPort);

			return retValue;
		}
		public bool Install(PrinterData pPrinterData)
		{
			bool isNSeries = false, dc200Series = false, retValue = false;
			string strDevicePrinterPort;

			strDevicePrinterPort = BarcodeHelper.GetDevicePrinterPort(pPrinterData);
			if (strDevicePrinterPort.Length <= 0)
			{
				return retValue;
			}

			// Both flags are read from the printer profile looked up by SysObjId; here dc200Series
			// chooses between the two PostScript install scripts.
			BarcodeHelper.Is_NSeries_DC200Series(pPrinterData, ref isNSeries, ref dc200Series);

			//Install the I-Code
			int nBarCodeLanguage = 0;
			string InstallPath = "";
			switch (nBarCodeLanguage)
			{
				case 0: //PS
					if (dc200Series)
					{
						InstallPath = "XIBU_DC200.ps";
					}
					else
					{
						InstallPath = "XIBU.ps";
					}
					break;
				case 1://PCL XL
					if (isNSeries)
					{
						InstallPath = "XIBU_DIMM_N.ps";
					}
					else
					{
						InstallPath = "XIBU_DIMM.ps";
					}
					break;
				default:
					break;
			}

			// The path is resolved against the process's current working directory, not the
			// executable's folder, so a changed working directory changes which script is found.
			string scriptPath = Path.Combine(Directory.GetCurrentDirectory(), "Scripts", InstallPath);

			retValue = BarcodeHelper.ProcessBarcodePrint(pPrinterData, scriptPath, 0);

			if (retValue)
			{
				// Recording only after a successful send keeps the record unchanged when the
				// printer could not be reached.
				_barCodeData.AddDevice(strDevicePrinterPort);
			}

			return retValue;
		}

		public bool Delete(PrinterData pPrinterData)
		{
			bool isNSeries = false, dc200Series = false;
			string strDevicePrinterPort;

			strDevicePrinterPort = BarcodeHelper.GetDevicePrinterPort(pPrinterData);
			if (strDevicePrinterPort.Length <= 0)
			{
				return false;
			}

			BarcodeHelper.Is_NSeries_DC200Series(pPrinterData, ref isNSeries, ref dc200Series);

			//Send delete PS Job
			int nBarCodeLanguage = 0;
			string strScriptPath = "";

			switch (nBarCodeLanguage)
			{
				case 0: //PS
					if (dc200Series)
					{
						strScriptPath = "deleteIBU_DC200.ps";
					}
					else
					{
						strScriptPath = "deleteIBU.ps";
					}
					break;

				case 1://PCL XL
					if (isNSeries)
					{
						strScriptPath = "deleteIBU_DIMM_N.ps";
					}
					else
					{
						strScriptPath = "deleteIBU_DIMM.ps";
					}
					break;

				default:
					break;
			}

			string scriptPath = Path.Combine(Directory.GetCurrentDirectory(), "Scripts", strScriptPath);

			bool retValue = BarcodeHelper.ProcessBarcodePrint(pPrinterData, scriptPath, 0);

			if (retValue)
			{
				// Mirrors Install: the port stays recorded if the delete job failed to send.
				_barCodeData.RemoveDevice(strDevicePrinterPort);
			}

			return retValue;
		}

		public bool TestPrint(PrinterData pPrinterData)
		{
			// This checks the stored record rather than the printer itself, so a port missing from
			// the record is refused even if the printer holds the resource.
			if(!IsInstalled(pPrinterData))
			{
				Logger.Log("Barcode is not installed, hence TestPrint is not possible", Logger.Severity.Info);
				return false;
			}

			string scriptPath = Path.Combine(Directory.GetCurrentDirectory(), "Scripts", "TestIBU.prn");
			return BarcodeHelper.ProcessBarcodePrint(pPrinterData, scriptPath, 0);
		}

		#endregion
	}
}

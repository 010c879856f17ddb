/*
 * Static helpers that choose a printer's address, send a file to it and read two model flags from
 * its profile. Network printers get the file sent by IP address, either raw to port 9100 or over
 * LPR; other printers get it through the spooler by queue name.
 */
using FMUDataModel;
using System;

namespace FMUController
{
	class BarcodeHelper
	{
		public static string GetDevicePrinterPort(PrinterData pPrinterData)
		{
			string strPort = "";

			if (pPrinterData.nConnectivity == (int)ConnectivityType.CONNECTIVITY_NETWORK)
			{
				strPort = pPrinterData.IPAddress;
			}
			else
			{
				strPort = pPrinterData.sPrinterPortName;
			}

			// Null is normalised to an empty string so callers can test Length safely.
			if (strPort == null || strPort.Length == 0)
			{
				strPort = "";
				Logger.Log("Empty Port name found!!!", Logger.Severity.Error);
			}

			return strPort;
		}

		public static bool ProcessBarcodePrint(PrinterData pPrinterData, string path, int JobID)
		{
			bool bRetValue = true;
			int nRetValue = 0;
			try
			{
				if (pPrinterData.nConnectivity == (int)ConnectivityType.CONNECTIVITY_NETWORK)
				{
					if (pPrinterData.lPort9100 == 1)
					{
						nRetValue = SendToPrinter.Port9100Print(pPrinterData.IPAddress, path);
					}
					else
					{
						// LPR sends to the queue name "XIBU" with the caller's job ID.
						nRetValue = SendToPrinter.LPRPrint(pPrinterData.IPAddress, path, "XIBU", JobID);
					}

					// Only a positive result from the send counts as success; zero or negative is
					// logged and returns false.
					if (nRetValue > 0)
					{
						bRetValue = true;
					}
					else
					{
						Logger.Log("ProcessBarcodePrint: Failed sending job", Logger.Severity.Error);
						bRetValue = false;
					}
				}
				else
				{
					Logger.Log("It is Non-Network printer, hence sending job through spooler", Logger.Severity.Info);
					bRetValue = SendToPrinter.SendBySpooler(pPrinterData.PrinterQueueName, path);
				}
			}
			catch (System.Exception ex)
			{
				// Any exception from sending is logged and reported as false instead of
				// propagating.
				Logger.Log(ex);
				bRetValue = false;
			}
			return bRetValue;
		}

		public static void Is_NSeries_DC200Series(PrinterData pPrinterData, ref bool bIsNSeries, ref bool bDC200Series)
		{
			// Both ref flags are always assigned, each true only when its profile value is exactly
			// 1.
			IPrinterProfileInfo pPI = new PrinterProfileDictionary();

			PrinterProfileData profileData = pPI.GetData(pPrinterData.SysObjId);

			if (profileData.PCLList == 1)
			{
				bIsNSeries = true;
			}
			else
			{
				bIsNSeries = false;
			}
			if (profileData.DC200Series == 1)
			{
				bDC200Series = true;
			}
			else
			{
				bDC200Series = false;
			}
		}
	}
}

using System;

using FMUDataModel;

namespace FMUController
{
	/// <summary>
	/// Application/Role Specific settings wrapper.
	/// To be used by any class that needs
	/// such settings.
	/// </summary>
	class AppSettings : IAppSettings
	{
		#region Member Variable

		private readonly IConfigParser _parser;

		#endregion Member Variable

		#region Constructor

		/// <summary>
		/// Settings wrapper.
		/// </summary>
		/// <param name="configParser"> Config parser instance. </param>
		public AppSettings(IConfigParser configParser)
		{
			_parser = configParser;
		}

		#endregion Constructor

		#region Public Methods
		/// <summary>
		/// Indicates whether the application/role is to
		/// be supporting barcode printing.
		/// </summary>
		public bool IsBarcodeEnabled
		{
			get
			{
				return ReadBoolAppConfig("BarCode",
										 "Enabled");
			}
		}

		/// <summary>
		/// Indicates whether the application/role is to
		/// be supporting logging or not.
		/// </summary>
		public bool IsLogEnabled
		{
			get
			{
				return ReadBoolAppConfig("Log",
										 "Enabled");
			}
		}


		/// <summary>
		/// Indicates whether the application/role is to
		/// be supporting telemetry or not.
		/// </summary>
		public bool IsTelemetryEnabled
		{
			get
			{
				return ReadBoolAppConfig("Telemetry",
										 "UserTelemetryOption");
			}
		}

		/// <summary>
		/// Indicate whether Telemetry is pushing events to production.
		/// </summary>
		public bool IsProductionTelemetry
		{
			get
			{
				return TelemetryKey == PROD_KEY;
			}
		}

		/// <summary>
		/// Returns Telemetry key based on environment variable configuration.
		/// </summary>
		public string TelemetryKey
		{
			get
			{
				var constPROD = "prod";
				string strTelemetryMode = "";
				var envTelemetryMode = Environment.GetEnvironmentVariable("xTelemetryMode");
				envTelemetryMode = envTelemetryMode ?? constPROD;

				//This env. variable is not found in Control Panel.
				//It is expected to be set by developer / debug individual only on a machine.
				//The default value is prod.
				if (string.Compare(envTelemetryMode.ToLower(), "dev", true) == 0)
				{
					strTelemetryMode = DEV_KEY;
				}
				else if (string.Compare(envTelemetryMode.ToLower(), "test", true) == 0)
				{
					strTelemetryMode = TEST_KEY;
				}
				else if (string.Compare(envTelemetryMode.ToLower(), "prod", true) == 0)
				{
					strTelemetryMode = PROD_KEY;
				}

				return strTelemetryMode;
			}
		}

		private const string DEV_KEY = "<DEV_TELEMETRY_KEY>";
		private const string TEST_KEY = "<TEST_TELEMETRY_KEY>";
		private const string PROD_KEY = "<PROD_TELEMETRY_KEY>";

		#endregion Public Methods

		#region Private Methods
		/// <summary>
		/// Tests whether the specified header:key pair value indicates a positive setting.
		/// Empty/duplicate header means 'main', hence header in main section is not required.
		/// Empty key is invalid key.
		/// </summary>
		/// <param name="header"> Header string specifying section name in config. </param>
		/// <param name="key"> Key string under the header that specifies type of config being read. </param>
		/// <returns> true - if header under the key is present and is set to positive setting, false - for all other cases. </returns>
		private bool ReadBoolAppConfig(string header, string key)
		{
			if (ReadAppConfig(header, key) == "1")
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Tests whether the specified header:key pair value indicates a positive setting.
		/// Empty/duplicate header means 'main', hence header in main section is not required.
		/// Empty key is invalid key.
		/// </summary>
		/// <param name="header"> Header string specifying section name in config. </param>
		/// <param name="key"> Key string under the header that specifies type of config being read. </param>
		/// <returns> Value as read, empty string (default) if any error encountered. </returns>
		private string ReadAppConfig(string header, string key)
		{
			string strValue = "";
			try
			{
				strValue = _parser.GetValue(header, key, "");
			}
			catch
			{
				strValue = "";
			}
			return strValue;
		}

		#endregion Private Methods
	}
}

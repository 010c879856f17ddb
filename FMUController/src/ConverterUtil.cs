/*
 * Loads the native converter.dll when constructed, looks up five exported functions by name and
 * binds each to a Cdecl delegate, and exposes them through thin wrapper methods. If the library
 * fails to load or an export is not found, the matching delegate field stays null and its wrapper
 * has nothing to call. The library handle is released in the finalizer, so the delegates are only
 * usable while the instance is alive.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace FMUController
{
	public class ConverterUtil
	{
		/// <summary>
		/// The native return value is read straight into this enum, so these numbers must match the
		/// codes the native functions return.
		/// </summary>
		public enum ConverterError
		{
			CNVT_SUCCESS = 0,
			CNVT_INVALID_FONT_FILE = 1,
			CNVT_INVALID_PS_FILE = 2,//unable to create post script file
			CNVT_INVALID_PCL_FILE = 3,
			CNVT_INVALID_TTF_FILE = 4,//unable to create true type file
			CNVT_INVALID_OTF_FILE = 5,
			CNVT_UNSUPPORTED_TTF_FILE = 6,
			CNVT_UNSUPPORTED_OTF_FILE = 7,
			CNVT_FILE_NOTFOUND = 8,
			CNVT_FILE_EMPTY = 9,
			CNVT_FILE_CANTWRITE = 10,
			CNVT_DISK_FULL = 11,
			CNVT_ERROR = 12
		};
		/// <summary>
		/// Sequential layout with three 16-bit fields lets the struct be passed by ref to the
		/// native GetFontTypeName and filled in place.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct PrintingFontType
		{
			public UInt16 Type;
			public UInt16 Subtype;
			public UInt16 VendorCode;
		}

		public ConverterUtil()
		{
			// A zero handle means the library was not loaded; then no export lookup is attempted
			// and every delegate stays null.
			_ConverterDll = NativeDlls.LoadLibrary(DLL_NAME);
			if (_ConverterDll != IntPtr.Zero)
			{
				//TTF to PCL
				IntPtr TtfToPCLFPtr = NativeDlls.GetProcAddress(_ConverterDll, "TtfToPCL");
				if (TtfToPCLFPtr != IntPtr.Zero)
				{
					_TtfToPCL = Marshal.GetDelegateForFunctionPointer(TtfToPCLFPtr, typeof(TtfToPCLDelegate))
						as TtfToPCLDelegate;
				}
				//TTF to PFA
				IntPtr TtfToPFAFPtr = NativeDlls.GetProcAddress(_ConverterDll, "TtfToPFA");
				if (TtfToPFAFPtr != IntPtr.Zero)
				{
					_TtfToPFA = Marshal.GetDelegateForFunctionPointer(TtfToPFAFPtr, typeof(TtfToPFADelegate))
						as TtfToPFADelegate;
				}
				//GetFontTypeName
				IntPtr GetFontTypeNameFPtr = NativeDlls.GetProcAddress(_ConverterDll, "GetFontTypeName");
				if (GetFontTypeNameFPtr != IntPtr.Zero)
				{
					_GetFontTypeName = Marshal.GetDelegateForFunctionPointer(GetFontTypeNameFPtr, typeof(GetFontTypeNameDelegate))
						as GetFontTypeNameDelegate;
				}

				//PFB to PFA
				IntPtr PfbToPFAFPtr = NativeDlls.GetProcAddress(_ConverterDll, "PfbToPFA");
				if (PfbToPFAFPtr != IntPtr.Zero)
				{
					_PfbToPFA = Marshal.GetDelegateForFunctionPointer(PfbToPFAFPtr, typeof(PfbToPFADelegate))
						as PfbToPFADelegate;
				}

				//ConvertPrnToMacro
				IntPtr ConvertPrnToMacroFPtr = NativeDlls.GetProcAddress(_ConverterDll, "ConvertPrnToMacro");
				if (ConvertPrnToMacroFPtr != IntPtr.Zero)
				{
					_ConvertPrnToMacro = Marshal.GetDelegateForFunctionPointer(ConvertPrnToMacroFPtr, typeof(ConvertPrnToMacroDelegate))
						as ConvertPrnToMacroDelegate;
				}
			}
		}

		/// <summary>
		/// Runs only when the garbage collector finalizes the object, releasing the handle obtained
		/// in the constructor.
		/// </summary>
		~ConverterUtil()
		{
			NativeDlls.FreeLibrary(_ConverterDll);
		}

		/// <summary>
		/// The calling convention must match how the native exports were built, or the stack is
		/// unbalanced on return.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate ConverterError TtfToPCLDelegate(string strFileName, string strPCLFileName, bool PCLFormat16Support);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate ConverterError TtfToPFADelegate(string strFileName, string strPfaFilename);
		/// <summary>
		/// The StringBuilder arguments are output buffers the native code writes into, so callers
		/// must give them enough capacity beforehand.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate ConverterError GetFontTypeNameDelegate(string strFileName, StringBuilder strFontName, StringBuilder strPSFontName, ref PrintingFontType FontType);

		/// <summary>
		/// Unlike the other three exports, this one and ConvertPrnToMacro return a plain int rather
		/// than a ConverterError.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate int PfbToPFADelegate(string strFileName, string strOutFile);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate int ConvertPrnToMacroDelegate(string szFileName, string OutFileName, int nMacroID, string DeviceName);

		// Wrapper functions

		public ConverterError TtfToPCL(string strFileName, string strPCLFileName, bool PCLFormat16Support)
		{
			return _TtfToPCL(strFileName, strPCLFileName, PCLFormat16Support);
		}

		public ConverterError TtfToPFA(string strFileName, string strPfaFilename)
		{
			return _TtfToPFA(strFileName, strPfaFilename);
		}

		public ConverterError GetFontTypeName(string strFileName, StringBuilder strFontName, StringBuilder strPSFontName, ref PrintingFontType FontType)
		{
			return _GetFontTypeName(strFileName, strFontName, strPSFontName, ref FontType);
		}

		public ConverterError GetFontTypeName(string strFileName, StringBuilder strFontName, ref PrintingFontType FontType)
		{
			// The PostScript font name is written into this 256-character buffer and then
			// discarded; only strFontName and FontType reach the caller.
			StringBuilder strPostscriptFontName = new StringBuilder(256);
			return _GetFontTypeName(strFileName, strFontName, strPostscriptFontName, ref FontType);
		}

		public int PfbToPFA(string strFileName, string strOutFile)
		{
			return _PfbToPFA(strFileName, strOutFile);
		}

		public int ConvertPrnToMacro(string szFileName, string OutFileName, int nMacroID, string DeviceName)
		{
			return _ConvertPrnToMacro(szFileName, OutFileName, nMacroID, DeviceName);
		}

		private const string DLL_NAME = @"converter.dll";

		/// <summary>
		/// Each delegate stays null until its export is found in the constructor.
		/// </summary>
		TtfToPCLDelegate _TtfToPCL;
		TtfToPFADelegate _TtfToPFA;
		GetFontTypeNameDelegate _GetFontTypeName;
		PfbToPFADelegate _PfbToPFA;
		IntPtr _ConverterDll = IntPtr.Zero;
		ConvertPrnToMacroDelegate _ConvertPrnToMacro;
	}
}

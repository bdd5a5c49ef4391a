/*
 * Declares the enumerations that the InterfaceEasySense partial class uses internally and
 * publicly, plus two lookups that turn the model held in m_nModel into numeric factors.
 * GetTimingResolution and GetCountingResolution both switch on that same field, so they give
 * meaningful results only after m_nModel has been set. Any model that neither switch lists falls
 * through to a default of 0.
 */
using System;
using System.Threading;
using Microsoft.Win32;

namespace CalroVan
{
	public partial class InterfaceEasySense : InterfaceBase
	{
		#region Private members

		private enum OpenChoice
		{
			LoggingProducts,
			DHT338
		}

		private enum Transports
		{
			Generic,
			USBHID2,
			WiFi
		}

		/// <summary>
		/// Pairs an integer handle with a SensorCalInfo. Being a struct, it is copied on
		/// assignment, so changing a copy's fields does not change the stored original.
		/// </summary>
		private struct SensorCalInfoWithHandle
		{
			public int nHandle;
			public SensorCalInfo sci;
		}

		private enum FastMode
		{
			Standard,
			Streaming
		}

		/// <summary>
		/// The numbers are explicit and contiguous from 0 to 15, so renumbering or inserting a
		/// member changes the integer each later name converts to.
		/// </summary>
		private enum IntCapabilities
		{
			OverPICHID = 0,
			SetTimeOnOpen = 1,
			BufSizeAnalogue = 2,
			BufSizeTiming = 3,
			SensorRangeUseNewCommands = 4,
			SensorRangeUseNewCommands2 = 5,
			CanReturnSACKAfterLog = 6,
			SerialNumberFormat = 7,
			SupportsATCommand = 8,
			AskToModRetrieve = 9,
			DigitalAChannel = 10,
			DigitalBChannel = 11,
			SupportsExtendedHeaderDescription = 12,
			TimingExtendedHeaderAction = 13,
			SupportsStreamCommand = 14,
			SupportsExtendedCalTable = 15
		}

		private enum OpenFinish
		{
			GenProtOpen,
			NoTypeCheckOpen,
			MinimalOpen
		}

		#endregion

		#region Public enumerations

		/// <summary>
		/// Values are fixed explicitly and skip 15–18, 24, 26 and 27. An integer cast to Model from
		/// those gaps gives an unnamed value, which reaches the default branches below and yields
		/// 0.
		/// </summary>
		public enum Model
		{
			Interface = 1,
			RealTime = 2,
			Logger = 3,
			Advanced = 4,
			Fast = 5,
			Professional = 6,
			Flash = 7,
			QAdvanced = 8,
			Q3 = 9,
			Q5 = 10,
			Link = 11,
			QTimer = 12,
			Q3p = 13,
			Q5p = 14,
			E1L = 19,
			E3L = 20,
			E4L = 21,
			VisionCE = 22,
			VisionPCUSB = 23,
			PrimaryLogger = 25,
			VLog4USB = 28,
			VLog4WiFi = 29,
			VLog8USB = 30,
			VLog8WiFi = 31,
			VisionPCWiFi = 32,
			VuPlusUSB = 33,
			VuPlusBLE = 34,
			VHub4USB = 35,
			VHub4WiFi = 36,
			VHub4BLE = 37,
			VHub8USB = 38,
			VHub8WiFi = 39,
			VHub8BLE = 40
		}

		#endregion

		#region Local helper functions

		/// <summary>
		/// Returns the timing factor for the current model. For example, RealTime gives 16/2000000
		/// = 8e-6, QAdvanced gives 8/2000000 = 4e-6, and the VHub models give 16/5000000 = 3.2e-6.
		/// Callers receive 0 for any unlisted model and must handle that value.
		/// </summary>
		private double GetTimingResolution()
		{
			switch (m_nModel)
			{
				case Model.Interface:
					return 1.085e-06;
				case Model.RealTime:
					return (16/2000000d);
				case Model.Logger:
					return (16/2000000d);
				case Model.Advanced:
					return (16/2000000d);
				case Model.Fast:
					return (16/2000000d);
				case Model.Professional:
					return (16/2000000d);
				case Model.Flash:
					return (16/2000000d);
				case Model.QAdvanced:
					return (8/2000000d);
				case Model.Q3:
					return (16/2000000d);
				case Model.Q5:
					return (16/2000000d);
				case Model.Link:
					return (16/2000000d);
				case Model.QTimer:
					return (8/2000000d);
				case Model.Q3p:
					return (8d/2000000d);
				case Model.Q5p:
					return (8d/2000000d);
				case Model.E1L:
					return (8d/2000000d);
				case Model.E3L:
					return (8d/2000000d);
				case Model.E4L:
					return (8d/2000000d);
				case Model.VisionCE:
					return (8d/2000000d);
				case Model.VisionPCUSB:
					return (8d/2000000d);
				case Model.PrimaryLogger:
					return 5.33333333e-06;
				case Model.VLog4USB:
					return 5.33333333e-06;
				case Model.VLog4WiFi:
					return 5.33333333e-06;
				case Model.VLog8USB:
					return 5.33333333e-06;
				case Model.VLog8WiFi:
					return 5.33333333e-06;
				case Model.VisionPCWiFi:
					return (8d/2000000d);
				case Model.VuPlusUSB:
					return 5.33333333e-06;
				case Model.VuPlusBLE:
					return 5.33333333e-06;
				case Model.VHub4USB:
					return (16d/5000000);
				case Model.VHub4WiFi:
					return (16d/5000000);
				case Model.VHub4BLE:
					return (16d/5000000);
				case Model.VHub8USB:
					return (16d/5000000);
				case Model.VHub8WiFi:
					return (16d/5000000);
				case Model.VHub8BLE:
					return (16d/5000000);
				default:
					return 0;
			}
		}

		/// <summary>
		/// Returns the counting factor for the current model. Models up to VisionPCUSB return 1, so
		/// counts pass through unscaled. PrimaryLogger returns 4.2666666666e-05, which is twice the
		/// 2.1333333333e-05 of the VLog and VuPlus models. The VHub models reuse the 3.2e-6 timing
		/// value.
		/// </summary>
		private double GetCountingResolution()
		{
			switch (m_nModel)
			{
				case Model.Interface:
					return 1;
				case Model.RealTime:
					return 1;
				case Model.Logger:
					return 1;
				case Model.Advanced:
					return 1;
				case Model.Fast:
					return 1;
				case Model.Professional:
					return 1;
				case Model.Flash:
					return 1;
				case Model.QAdvanced:
					return 1;
				case Model.Q3:
					return 1;
				case Model.Q5:
					return 1;
				case Model.Link:
					return 1;
				case Model.QTimer:
					return 1;
				case Model.Q3p:
					return 1;
				case Model.Q5p:
					return 1;
				case Model.E1L:
					return 1;
				case Model.E3L:
					return 1;
				case Model.E4L:
					return 1;
				case Model.VisionCE:
					return 1;
				case Model.VisionPCUSB:
					return 1;
				case Model.PrimaryLogger:
					return 4.2666666666e-05;
				case Model.VLog4USB:
					return 2.1333333333e-05;
				case Model.VLog4WiFi:
					return 2.1333333333e-05;
				case Model.VLog8USB:
					return 2.1333333333e-05;
				case Model.VLog8WiFi:
					return 2.1333333333e-05;
				// VisionPCWiFi returns 0 here, the same as an unlisted model, whereas
				// GetTimingResolution gives it 4e-6.
				case Model.VisionPCWiFi:
					return 0;
				case Model.VuPlusUSB:
					return 2.1333333333e-05;
				case Model.VuPlusBLE:
					return 2.1333333333e-05;
				case Model.VHub4USB:
					return (16d/5000000);
				case Model.VHub4WiFi:
					return (16d/5000000);
				case Model.VHub4BLE:
					return (16d/5000000);
				case Model.VHub8USB:
					return (16d/5000000);
				case Model.VHub8WiFi:
					return (16d/5000000);
				case Model.VHub8BLE:
					return (16d/5000000);
				default:
					return 0;
			}
		}

		#endregion
	}
}

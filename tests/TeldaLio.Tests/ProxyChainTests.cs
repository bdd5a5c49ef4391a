using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using CalroVan;
using TestShared;
using Xunit;

namespace TeldaLio.Tests
{
	public partial class ProxyServerTests
	{
		/// <summary>The host's settings, text and sensor override file as the EasySense tests set them.</summary>
		sealed class EasySenseHost : EasySenseTestBase { }

		/// <summary>
		/// Job 26: the network driver finds a BLE logger through the proxy by UDP, selects it by
		/// name, hands the proxy's TCP connection to GiveValidIp, then opens, reads and scans
		/// through the stream logger, every frame relayed over the dongle stand-in to the logger
		/// stand-in (a VHub4 BLE, temperature steady at 36.0 C, voltage rising).
		/// </summary>
		[Fact]
		public void NetworkDriverReachesABleLoggerThroughTheProxy()
		{
			using (new EasySenseHost())
			using (var BleLogger = new LoggerStandIn((int)InterfaceEasySense.Model.VHub4BLE))
			{
				Start(BleLogger.Port);
				Assert.Contains("DHG1\00\00.0.0.0\0MIRORIA-01\0\0\n", AskUntil("DHG0", 2));
				List<string> Reply = AskUntil("DHG4\0MIRORIA-01", 1);
				Assert.Equal(new[] { Details }, Reply);
				string[] Tcp = Reply[0].Split('\0');
				InterfaceEasySense ies = (InterfaceEasySense)new InterfaceHandler("", AppDomain.CurrentDomain.BaseDirectory,
					new[] { InterfaceHandler.InterfaceTypes.EasySense }).NewInterface();
				using (TcpClient Client = new TcpClient(Tcp[1], int.Parse(Tcp[2])))
				{
					Ui.WithModals(() => ies.GiveValidIp(Client));
					Assert.True(ies.Open());
					Assert.Equal((int)InterfaceEasySense.Model.VHub4BLE, ies.GetUnitType());
					Assert.True(ies.SupportsStreamMode());

					string Name, Units;
					float Min, Max, Value;
					int Dps, Id;
					bool NoSensor;
					InterfaceBase.SensorClass Class;
					Assert.True(ies.GetAnalogueChannelInfo(0, out Name, out Units, out Min, out Max, out Dps, out Class, out Id, out NoSensor));
					Assert.Equal("Air temperature", Name);
					Assert.True(ies.ReadAllChannels());
					Assert.True(ies.GetAnalogueCalibratedValue(0, out Value));
					Assert.Equal(36.0f, Value, 3);

					Assert.True(ies.ScopeReadCalTables(3));
					AutoResetEvent Finished = new AutoResetEvent(false);
					Assert.True(ies.SetupFastScopeScan(InterfaceBase.TriggerOnType.None, DateTime.Now, 0, 0, 0, 0, 0, TimeSpan.FromMilliseconds(20), 3, 8,
						InterfaceBase.ScanCommsAction.Scan, Finished));
					Assert.True(Finished.WaitOne(WAIT));
					bool Done;
					Assert.True(ies.FastAndScopeIsScanFinished(out Done) && Done);
					InterfaceBase.RetrieveDataType Type;
					Assert.True(ies.RetrieveLastDataSetWithDelete_Open(out Type));
					int Channels, Samples, Pre;
					bool HasPre;
					TimeSpan Interval;
					DateTime Time;
					string Description;
					Assert.True(ies.RetrieveDataSet_GetAnalogueInfo(out Channels, out Samples, out HasPre, out Pre, out Interval, out Time, out Description));
					Assert.Equal(new object[] { 2, 8, TimeSpan.FromMilliseconds(20) }, new object[] { Channels, Samples, Interval });
					float[] First = new float[2], Sample = new float[2];
					Assert.True(ies.RetrieveDataSet_GetAnalogueSamples(ref First));
					for (int i = 1; i < Samples; i++)
						Assert.True(ies.RetrieveDataSet_GetAnalogueSamples(ref Sample));
					Assert.Equal(36.0f, Sample[0], 3);
					Assert.True(Sample[1] > First[1]);
					Assert.True(ies.RetrieveDataSet_Close());
					ies.Close();
				}
			}
		}
	}
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CalroVan;
using TestShared;
using Xunit;

/// <summary>
/// InterfaceEasySense on USB with no FTDI device, so it finds the HID device: the PIC HID bridge
/// (Vision PC USB, Primary logger) and the HID2 framing (VLog4 USB).
/// </summary>
public class HidTests : HidTestBase
{
	const float TEMP = 36.0f, LIGHT = 750f;
	const int BRIDGE_VID = 0x04D8, BRIDGE_PID = 0x000C, HID2_VID = 0x04D8, HID2_PID = 0xF538;

	static void ReadsChannels(InterfaceEasySense ies, InterfaceEasySense.Model model)
	{
		Assert.Equal((int)model, ies.GetUnitType());
		ChannelInfo(ies, 0);
		ChannelInfo(ies, 1);
		Assert.True(ies.ReadAllChannels());
		Assert.Equal(TEMP, Value(ies, 0), 3);
		Assert.Equal(LIGHT, Value(ies, 1), 3);
		ies.Close();
	}

	[Fact]
	public void Open_OverBridge_VisionReadsChannels()
	{
		ReadsChannels(Open(22, "bridge", BRIDGE_VID, BRIDGE_PID), InterfaceEasySense.Model.VisionPCUSB);
	}

	[Fact]
	public void Open_OverHid2_ReadsChannels()
	{
		ReadsChannels(Open(28, "hid2", HID2_VID, HID2_PID), InterfaceEasySense.Model.VLog4USB);
	}

	[Fact]
	public void HidLogStream_HidReadAllChannels()
	{
		InterfaceEasySense ies = Open(22, "bridge", BRIDGE_VID, BRIDGE_PID);
		ChannelInfo(ies, 0);
		ChannelInfo(ies, 1);
		var hs = new InterfaceEasySenseHidStream(ies);
		Assert.True(hs.SetupHidLogStream(TimeSpan.FromMilliseconds(100)));
		// Five 100 ms periods, so the stream holds samples before the read.
		Thread.Sleep(500);
		Assert.True(ies.HidReadAllChannels(hs));
		hs.StopStream();
		Assert.Equal(TEMP, Value(ies, 0), 3);
		Assert.Equal(LIGHT, Value(ies, 1), 3);
	}

	[Fact]
	public void HidLogStream_ReadWrapsToTheStoreStart()
	{
		InterfaceEasySense ies = Open(22, "bridge", BRIDGE_VID, BRIDGE_PID);
		var hs = new InterfaceEasySenseHidStream(ies);
		// 10 ms samples on the 20 ms stream: each read moves 4 of the 8192 slots, so read 2048
		// takes the last 4 slots (pad) and then the first 4 (the first group's readings).
		Assert.True(hs.SetupHidLogStream(TimeSpan.FromMilliseconds(10)));
		Thread.Sleep(300);
		int[] an = null;
		// 2048 × 4 = 8192, so the last read starts at slot 8188 and wraps to slot 0.
		for (int i = 0; i < 2048; i++)
			Assert.True(hs.GetNextSamples(out an));
		hs.StopStream();
		Assert.Equal(new[] { 0, 0, 0, 0, 20000, 30000, 0, 0 }, an);
	}

	/// <summary>Edges come every 50 ms; input A changes at each, input B at every second one.</summary>
	static void ReadEdges(InterfaceEasySense ies)
	{
		var times = new List<double>();
		var states = new List<byte>();
		Assert.True(ies.Timing_Start());
		Assert.True(Ui.WaitFor(() =>
		{
			bool bEdge;
			byte cData;
			double fTime;
			Assert.True(ies.Timing_ReadEdge(out bEdge, out cData, out fTime));
			if (bEdge)
			{
				times.Add(fTime);
				states.Add(cData);
			}
			return times.Count == 4;
		}));
		Assert.True(ies.Timing_Stop());
		Assert.Equal(new byte[] { 1, 2, 3, 0 }, states);
		for (int i = 0; i < 4; i++)
			Assert.Equal(0.05 * (i + 1), times[i], 4);
	}

	[Fact]
	public void Timing_ThroughThePicHidReader()
	{
		ReadEdges(Open(25, "bridge", BRIDGE_VID, BRIDGE_PID));
	}

	[Fact]
	public void Timing_Hid2_ThroughThePicHidReader()
	{
		ReadEdges(Open(28, "hid2", HID2_VID, HID2_PID));
	}

	[Fact]
	public void Timing_ThroughTheVisionHidStream()
	{
		ReadEdges(Open(22, "bridge", BRIDGE_VID, BRIDGE_PID, 4e-6));
	}

	[Fact]
	public void Timing_VisionHidStream_NoPhantomEdgeWhereItsStoreWraps()
	{
		// The stream's store holds 2000 edges; edges come every millisecond.
		InterfaceEasySense ies = Open(22, "bridge", BRIDGE_VID, BRIDGE_PID, 4e-6, 1);
		Assert.True(ies.Timing_Start());
		double fLast = 0;
		int nEdges = 0;
		Assert.True(Ui.WaitFor(() =>
		{
			bool bEdge;
			byte cData;
			double fTime;
			// 2100 edges pass the store's 2000, so the read crosses its wrap; times must only
			// increase.
			while (nEdges < 2100 && ies.Timing_ReadEdge(out bEdge, out cData, out fTime) && bEdge)
			{
				Assert.True(fTime > fLast, "edge " + nEdges + " at " + fTime + " after " + fLast);
				fLast = fTime;
				nEdges++;
			}
			return nEdges == 2100;
		}));
		Assert.True(ies.Timing_Stop());
	}

	[Fact]
	public void FastScan_Hid2_FinishesThroughTheSackWatcher()
	{
		InterfaceEasySense ies = Open(28, "hid2", HID2_VID, HID2_PID);
		var sw = Stopwatch.StartNew();
		Assert.True(ies.SetupFastScopeScan(InterfaceBase.TriggerOnType.None, DateTime.Now, 0, 0, 0, 0, 0,
			TimeSpan.FromMilliseconds(10), 1, 30, InterfaceBase.ScanCommsAction.Scan, new AutoResetEvent(false)));
		bool bDone = false;
		Assert.True(Ui.WaitFor(() => { Assert.True(ies.FastAndScopeIsScanFinished(out bDone)); return bDone; }));
		// 30 samples at 10 ms take about 300 ms; below 250 means it finished early.
		Assert.InRange(sw.ElapsedMilliseconds, 250, 10000);
		ies.Close();
	}

	[Fact]
	public void FastScan_Hid2_AbortEndsThroughTheSackWatcher()
	{
		InterfaceEasySense ies = Open(28, "hid2", HID2_VID, HID2_PID);
		Assert.True(ies.SetupFastScopeScan(InterfaceBase.TriggerOnType.None, DateTime.Now, 0, 0, 0, 0, 0,
			TimeSpan.FromMilliseconds(100), 1, 1000, InterfaceBase.ScanCommsAction.Scan, new AutoResetEvent(false)));
		bool bDone;
		Assert.True(ies.FastAndScopeIsScanFinished(out bDone));
		// 1000 samples at 100 ms take 100 s, so right after setup the scan is still running.
		Assert.False(bDone);
		Assert.True(ies.FastAndScopeAbortScan());
		// Giving up after its polls also returns true; only the abort's SACK leaves the scan finished.
		Assert.True(ies.FastAndScopeIsScanFinished(out bDone));
		Assert.True(bDone);
		ies.Close();
	}

	/// <summary>
	/// Depth-first flattening, so a folder at any depth can be chosen by its full path.
	/// </summary>
	static IEnumerable<TreeNode> All(TreeNodeCollection nodes) =>
		nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(All(n.Nodes)));

	/// <summary>Retrieve with the Vision dialog: chooses folder and file, and handles the progress window.</summary>
	static bool Retrieve(InterfaceEasySense ies, string strFolder, string strFile, bool bDelete, Action<Form> progress, out InterfaceBase.RetrieveDataType rdt)
	{
		bool bOk = false;
		InterfaceBase.RetrieveDataType r = InterfaceBase.RetrieveDataType.Continuous;
		Ui.WithForms(() => bOk = ies.RetrieveDataSet_Open(out r), f =>
		{
			if (f is DialogRetrieveVision)
			{
				TreeView tv = Ui.Find<TreeView>(f, "DirsTreeView");
				// Folders are listed under "Data Files".
				tv.SelectedNode = All(tv.Nodes).Single(n => n.FullPath == @"Data Files\" + strFolder);
				Ui.Find<ListBox>(f, "FilesListBox").SelectedItem = strFile;
				Ui.Find<CheckBox>(f, "DeleteCheckBox").Checked = bDelete;
				Ui.Find<Button>(f, "RetrieveButton").PerformClick();
			}
			else if (f is DialogProgress)
				progress(f);
		});
		rdt = r;
		return bOk;
	}

	[Fact]
	public void VisionRetrieve_ChosenFileArrives()
	{
		InterfaceEasySense ies = Open(22, "bridge", BRIDGE_VID, BRIDGE_PID);
		InterfaceBase.RetrieveDataType rdt;
		Assert.True(Retrieve(ies, @"Logs\2026", "run1.txt", true, f => { }, out rdt));
		Assert.Equal(InterfaceBase.RetrieveDataType.Vision, rdt);
		Assert.Equal(new[] { "Time,Temperature", "0,21.5", "1,21.7" }, File.ReadAllLines(ies.GetTempFile()));
		// Delete moves the file into the Deleted folder.
		Assert.True(File.Exists(Path.Combine(Files, "Deleted", "run1.txt")));
		ies.Close();
	}

	[Fact]
	public void VisionRetrieve_CancelStopsTheTransfer()
	{
		// 40000 lines make the transfer long enough for the progress window to be cancelled.
		File.WriteAllLines(Path.Combine(Files, "Logs", "big.txt"), Enumerable.Range(0, 40000).Select(i => i + ",21.5,22.5,23.5"));
		InterfaceEasySense ies = Open(22, "bridge", BRIDGE_VID, BRIDGE_PID);
		InterfaceBase.RetrieveDataType rdt;
		Rectangle rcClient = Rectangle.Empty, rcCancel = Rectangle.Empty;
		Assert.False(Retrieve(ies, "Logs", "big.txt", true, f =>
		{
			Button cancel = f.Controls.OfType<Button>().Single();
			(rcClient, rcCancel) = (f.ClientRectangle, cancel.Bounds);
			cancel.PerformClick();
		}, out rdt));
		// The Cancel button must lie within the window's client area.
		Assert.True(rcClient.Contains(rcCancel), "Cancel is cut off");
		// A cancelled retrieve leaves no temp file, and the source stays though delete was asked.
		Assert.Equal("", ies.GetTempFile());
		Assert.True(File.Exists(Path.Combine(Files, "Logs", "big.txt")));
		ies.Close();
	}
}

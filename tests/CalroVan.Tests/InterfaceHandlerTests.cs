using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CalroVan;
using JalreNex;
using TestShared;
using Xunit;

[Collection("CalroVan statics")]
public class InterfaceHandlerTests : CalroVanTestBase
{
    /// <summary>
    /// All four interface types are offered. Their order sets the dialog's interface index.
    /// </summary>
    static readonly InterfaceHandler.InterfaceTypes[] s_aAll = {
        InterfaceHandler.InterfaceTypes.EasySense, InterfaceHandler.InterfaceTypes.FlashLogger,
        InterfaceHandler.InterfaceTypes.SenseAndControl, InterfaceHandler.InterfaceTypes.ExampleData };

    static void Store(string strInterface, string strComPort, string strPortType, string strConnection)
    {
        AppDataStore.Set("Interface", strInterface);
        AppDataStore.Set("ComPort", strComPort);
        AppDataStore.Set("PortType", strPortType);
        // "No" means the dialog appears only when the stored choice has a problem.
        AppDataStore.Set("ShowIFAtStart", "No");
        AppDataStore.Set("Connection", strConnection);
    }

    [Theory]
    [InlineData("EasySense", "USBPort", "Local", typeof(InterfaceEasySense), InterfaceHandler.PortType.USBPort)]
    [InlineData("FlashLogger", "ComPort", "Local", typeof(InterfaceEasySense), InterfaceHandler.PortType.Flash)]
    [InlineData("SenseAndControl", "ComPort", "Local", typeof(InterfaceSenseAndControl), null)]
    [InlineData("ExampleData", "ComPort", "Local", typeof(InterfaceExampleData), null)]
    [InlineData("ExampleData", "ComPort", "Network", typeof(InterfaceEasySense), InterfaceHandler.PortType.Network)]
    public void StoredChoiceIsUsedWithoutDialogAndCreatesItsDriver(string strInterface, string strPortType, string strConnection, System.Type tExpected, InterfaceHandler.PortType? ptExpected)
    {
        // COM3 is a port the dialog test lists as present, so no dialog is expected here.
        Store(strInterface, @"\\.\COM3", strPortType, strConnection);
        var ih = new InterfaceHandler("", "", s_aAll);
        DialogResult dr = DialogResult.None;

        Assert.Empty(Ui.WithModals(() => dr = ih.SelectInterface(InterfaceHandler.ShowDialogue.ShowIfProblem)));
        Assert.Equal(DialogResult.OK, dr);
        InterfaceBase theIF = ih.NewInterface();
        Assert.IsType(tExpected, theIF);
        if (ptExpected != null)
            Assert.Equal(ptExpected, typeof(InterfaceEasySense).GetField("m_nPortType", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(theIF));
        bool bNetwork, bShare;
        string strShare;
        theIF.GetLocalConnectState(out bNetwork, out bShare, out strShare);
        Assert.Equal(strConnection == "Network", bNetwork);
    }

    [Fact]
    public void AbsentStoredPortShowsDialogListingThePortsAndStoresTheChoice()
    {
        // COM9 is not among the listed ports, so the dialog must be shown.
        Store("SenseAndControl", @"\\.\COM9", "ComPort", "Local");
        var ih = new InterfaceHandler("", "", s_aAll);
        string[] astrPorts = null;
        int nPreselected = -1;

        var forms = Ui.WithModals(() => ih.SelectInterface(InterfaceHandler.ShowDialogue.ShowIfProblem), f =>
        {
            var dlg = (DialogInterface)f;
            astrPorts = Ui.Find<ComboBox>(dlg).Single().Items.Cast<string>().ToArray();
            nPreselected = dlg.ComPortSelection;
            // 2 is the index of SenseAndControl in s_aAll.
            Assert.Equal(2, dlg.InterfaceSelection);
            // Index 1 is COM3, which is then stored as \\.\COM3.
            dlg.ComPortSelection = 1;
            dlg.DialogResult = DialogResult.OK;
        });

        Assert.Single(forms);
        Assert.Equal(new[] { "Communications Port (COM1)", "USB Serial Port (COM3)" }, astrPorts);
        // When the stored port is absent, the first port is preselected.
        Assert.Equal(0, nPreselected);
        Assert.Equal(@"\\.\COM3", AppDataStore.Get("ComPort"));
        Assert.Equal("SenseAndControl", AppDataStore.Get("Interface"));
    }

    [Fact]
    public void UsbChoiceForInterfaceWithoutUsbIsCorrectedToComPort()
    {
        Store("SenseAndControl", @"\\.\COM1", "USBPort", "Local");
        var ih = new InterfaceHandler("", "", s_aAll);
        int nPortShown = -1;

        // Forced, so the corrected choice is stored even though the user cancels.
        var forms = Ui.WithModals(() => ih.SelectInterface(InterfaceHandler.ShowDialogue.ShowIfProblem), f =>
        {
            nPortShown = ((DialogInterface)f).PortSelection;
            f.DialogResult = DialogResult.Cancel;
        });

        Assert.Single(forms);
        // Index 0 is the COM port, corrected from the stored USB choice.
        Assert.Equal(0, nPortShown);
        Assert.Equal("ComPort", AppDataStore.Get("PortType"));
        Assert.IsType<InterfaceSenseAndControl>(ih.NewInterface());
    }
}

namespace Dradazo.Agent.Tests;

// Runs against the local CUPS with the queues of stubs/usb-queues.txt.
public class UsbTests
{
    [Fact]
    public async Task UsbClientFindsTheCupsUsbQueuesAndReadsTheSelectedOnesIdentification()
    {
        Assert.Contains("Recepcao_LaserJet", await UsbPrinterCollector.DiscoverAsync(default));
        var readings = new List<MeterReading>();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new UsbPrinterCollector(["Recepcao_LaserJet", "Fila_Removida", "Sem_Serie"]).CollectAsync(readings, default));
        Assert.Contains("Fila_Removida", error.Message);
        Assert.Contains("série no CUPS: Sem_Serie", error.Message);
        var reading = Assert.Single(readings);
        Assert.Equal(new PrinterIdentity(PrinterSource.Usb, "HP", "LaserJet M110we", "VNB3K12345", "usb:Recepcao_LaserJet"), reading.Printer);
        Assert.Null(reading.TotalPages);
    }

    [Fact]
    public void OnlyUsbDeviceUrisCountAsUsbQueues()
    {
        var output = "device for Sala: ipp://impressora.local/ipp/print\ndevice for Caixa: hp:/usb/DeskJet_2700?serial=CN1\n  device for Balcao: usb://EPSON/L3250?serial=X8\ndevice for Caixa: hp:/usb/DeskJet_2700?serial=CN1\n";
        Assert.Equal(["Balcao", "Caixa"], LinuxUsbDiscovery.Parse(output));
    }
}

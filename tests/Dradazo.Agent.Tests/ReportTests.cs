using System.Text;
using System.Text.RegularExpressions;

namespace Dradazo.Agent.Tests;

public class ReportTests
{
    static MeterReading Network(string model, long? total) =>
        new(new PrinterIdentity(PrinterSource.Network, "Brother", model, "E78123B0N456", "127.0.0.3"), DateTimeOffset.UtcNow, null, 31670, total, null);

    [Fact]
    public void CsvHasBomOneQuotedLinePerReadingAndDefusesFormulas()
    {
        var bytes = AgentReports.Csv([Network(" =HYPERLINK(\"x\")", 91770)]);
        Assert.Equal(Encoding.UTF8.GetPreamble(), bytes[..3]);
        var lines = Encoding.UTF8.GetString(bytes[3..]).Split("\r\n");
        Assert.Equal("Fabricante;Modelo;Serie;Endereco;Coleta;PB;Colorido;Total", lines[0]);
        Assert.StartsWith("\"Brother\";\"' =HYPERLINK(\"\"x\"\")\";\"E78123B0N456\";\"127.0.0.3\";", lines[1]);
        Assert.EndsWith(";\"Não informado\";\"31670\";\"91770\"", lines[1]);
        Assert.Equal("", lines[2]);
    }

    [Fact]
    public void PdfPagesThe40ReadingsAndItsCrossReferencePointsAtEachObject()
    {
        var pdf = AgentReports.Pdf(Enumerable.Range(0, 40).Select(i => Network("MFC-L8900CDW (" + i + ")", i)), "Papelaria Demonstração · Matriz");
        var text = Encoding.Latin1.GetString(pdf);
        Assert.StartsWith("%PDF-1.4\n", text);
        Assert.Contains("/Count 5 ", text);
        Assert.Contains("(MFC-L8900CDW \\(39\\))", text.Replace("Brother ", ""));
        var xref = text.IndexOf("xref\n", StringComparison.Ordinal);
        Assert.EndsWith("startxref\n" + xref + "\n%%EOF", text);
        var offsets = Regex.Matches(text[xref..], @"(\d{10}) 00000 n").Select(m => int.Parse(m.Groups[1].Value)).ToArray();
        Assert.Equal(3 + 5 * 2, offsets.Length);
        for (var i = 0; i < offsets.Length; i++) Assert.StartsWith($"{i + 1} 0 obj\n", text[offsets[i]..]);
    }

    [Fact]
    public void OfflineLicenceIsRefusedForWantOfTheSigningKey()
    {
        var license = """{"payload":"eyJ2ZXJzaW9uIjoxfQ==","signature":"AAAA"}""";
        Assert.Equal("Chave de licença ausente.", Assert.Throws<InvalidOperationException>(() => OfflineLicense.Validate(license, Guid.NewGuid().ToString())).Message);
    }
}

/*
 * Exports meter readings as CSV or as a PDF built without external libraries. The CSV uses
 * semicolons, quoted cells, CRLF lines and a UTF-8 BOM. The PDF wraps lines at 105 characters,
 * puts 32 rows on each landscape page, numbers its objects by hand and ends with a byte-offset
 * xref table.
 */
using System.Text;

namespace Dradazo.Agent.Core;
public static class AgentReports
{
    /// <summary>
    /// A missing counter is printed as text rather than 0, so it cannot be read as zero.
    /// </summary>
    private static string Count(long? value)=>value?.ToString(System.Globalization.CultureInfo.InvariantCulture)??"Não informado";
    private static string CsvCell(string value)
    {
        // A cell starting with =, +, - or @ after whitespace gets a leading apostrophe so
        // spreadsheets show it as text, e.g. "-5" becomes "'-5".
        if(value.TrimStart().StartsWith('=')||value.TrimStart().StartsWith('+')||value.TrimStart().StartsWith('-')||value.TrimStart().StartsWith('@'))value="'"+value;
        return "\""+value.Replace("\"","\"\"")+"\"";
    }
    public static byte[] Csv(IEnumerable<MeterReading>readings)
    {
        var lines=new List<string>{"Fabricante;Modelo;Serie;Endereco;Coleta;PB;Colorido;Total"};
        lines.AddRange(readings.Select(r=>string.Join(';',new[]{r.Printer.Manufacturer,r.Printer.Model,r.Printer.SerialNumber??"",r.Printer.DevicePath??"",r.CollectedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz"),Count(r.MonoPages),Count(r.ColorPages),Count(r.TotalPages)}.Select(CsvCell))));
        // The BOM lets spreadsheet programs detect UTF-8.
        return Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(string.Join("\r\n",lines)+"\r\n")).ToArray();
    }
    // Minimal PDF writer without external dependencies.
    public static byte[] Pdf(IEnumerable<MeterReading>readings,string company)
    {
        // Each reading gives three text lines plus a blank separator line.
        var source=readings.SelectMany(r=>new[]{r.Printer.Manufacturer+" "+r.Printer.Model,"Serie: "+r.Printer.SerialNumber+" | Endereco: "+r.Printer.DevicePath,"Coleta: "+r.CollectedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss zzz")+" | PB: "+Count(r.MonoPages)+" | Colorido: "+Count(r.ColorPages)+" | Total: "+Count(r.TotalPages),""}).ToList();
        if(source.Count==0)source.Add("Nenhuma leitura disponivel.");
        // A 250-character line splits into (250+104)/105 = 3 pieces of 105, 105 and 40 characters,
        // while a blank line stays one empty row.
        var rows=source.SelectMany(line=>line.Length==0?new[]{""}:Enumerable.Range(0,(line.Length+104)/105).Select(i=>line.Substring(i*105,Math.Min(105,line.Length-i*105)))).Chunk(32).ToArray();
        string Literal(string value)=>"("+value.Replace("\\","\\\\").Replace("(","\\(").Replace(")","\\)").Replace("\r"," ").Replace("\n"," ").Replace('—','-')+")";
        // Slots 0 and 1 are filled last with the catalog and page tree, once every page number is
        // known. Object 3 is the font named F1.
        var objects=new List<byte[]>{Array.Empty<byte>(),Array.Empty<byte>(),Encoding.ASCII.GetBytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>")};
        var pages=new List<int>();
        for(var pageNumber=0;pageNumber<rows.Length;pageNumber++)
        {
            // Object numbers are 1-based, so the first page is object 4 and its content stream is
            // object 5. 842×595 points is A4 landscape.
            var page=objects.Count+1;pages.Add(page);objects.Add(Encoding.ASCII.GetBytes($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 842 595] /Resources << /Font << /F1 3 0 R >> >> /Contents {page+1} 0 R >>"));
            // Td offsets are relative, so the body starts at y=490 and T* steps down 13 points per
            // row.
            var text=new StringBuilder("BT /F1 17 Tf 36 554 Td ").Append(Literal("DRADAZO Agente - Contadores")).Append(" Tj /F1 10 Tf 0 -22 Td ").Append(Literal(company.Length>100?company[..100]:company)).Append(" Tj 0 -18 Td ").Append(Literal("Ultimas leituras locais - "+DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"))).Append(" Tj /F1 9 Tf 13 TL 0 -24 Td ");
            foreach(var row in rows[pageNumber])text.Append(Literal(row)).Append(" Tj T* ");
            text.Append("ET BT /F1 8 Tf 36 24 Td ").Append(Literal("Contadores acumulados; valores indisponiveis nao sao estimados.     Pagina "+(pageNumber+1)+" de "+rows.Length)).Append(" Tj ET");
            // /Length must be the byte count, so it is taken after encoding.
            var bytes=Encoding.Latin1.GetBytes(text.ToString());objects.Add([..Encoding.ASCII.GetBytes($"<< /Length {bytes.Length} >>\nstream\n"),..bytes,..Encoding.ASCII.GetBytes("\nendstream")]);
        }
        objects[0]=Encoding.ASCII.GetBytes("<< /Type /Catalog /Pages 2 0 R >>");objects[1]=Encoding.ASCII.GetBytes($"<< /Type /Pages /Count {pages.Count} /Kids [{string.Join(' ',pages.Select(id=>id+" 0 R"))}] >>");
        using var output=new MemoryStream();void write(string value)=>output.Write(Encoding.ASCII.GetBytes(value));
        write("%PDF-1.4\n");var offsets=new List<long>();
        // Each object's byte offset is recorded for the xref table.
        for(var i=0;i<objects.Count;i++){offsets.Add(output.Position);write($"{i+1} 0 obj\n");output.Write(objects[i]);write("\nendobj\n");}
        // Entry 0 is the free-list head, and every entry is a fixed 20-byte line with a 10-digit
        // offset.
        var xref=output.Position;write($"xref\n0 {objects.Count+1}\n0000000000 65535 f \n");foreach(var offset in offsets)write(offset.ToString("D10",System.Globalization.CultureInfo.InvariantCulture)+" 00000 n \n");
        write($"trailer\n<< /Size {objects.Count+1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF");return output.ToArray();
    }
}

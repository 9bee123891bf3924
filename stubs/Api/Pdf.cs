// Stand-in for ZenvaRio Web's PDF reports: a real one-page PDF of text lines in Helvetica.
using System.Text;

namespace ZenvaRio.Api;

public static class Pdf
{
    /// <summary>A PDF whose page shows the title and then each line, wrapped at 90 characters.</summary>
    public static byte[] Documento(string titulo, IEnumerable<string> lineas)
    {
        var texto = new StringBuilder($"BT /F1 18 Tf 50 790 Td ({Escapar(titulo)}) Tj /F1 11 Tf 0 -30 Td 15 TL\n");
        foreach (var linea in lineas.SelectMany(l => Partir(l, 90)))
            texto.Append($"({Escapar(linea)}) Tj T*\n");
        texto.Append("ET");
        var contenido = Encoding.Latin1.GetBytes(texto.ToString());

        var objetos = new List<byte[]>
        {
            Encoding.Latin1.GetBytes("<< /Type /Catalog /Pages 2 0 R >>"),
            Encoding.Latin1.GetBytes("<< /Type /Pages /Kids [3 0 R] /Count 1 >>"),
            Encoding.Latin1.GetBytes("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>"),
            Encoding.Latin1.GetBytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"),
            Encoding.Latin1.GetBytes($"<< /Length {contenido.Length} >>\nstream\n").Concat(contenido).Concat("\nendstream"u8.ToArray()).ToArray()
        };
        using var ms = new MemoryStream();
        ms.Write("%PDF-1.4\n"u8);
        var offsets = new List<long>();
        for (var i = 0; i < objetos.Count; i++)
        {
            offsets.Add(ms.Position);
            ms.Write(Encoding.Latin1.GetBytes($"{i + 1} 0 obj\n"));
            ms.Write(objetos[i]);
            ms.Write("\nendobj\n"u8);
        }
        var xref = ms.Position;
        var tabla = new StringBuilder($"xref\n0 {objetos.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) tabla.Append($"{o:D10} 00000 n \n");
        tabla.Append($"trailer\n<< /Size {objetos.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        ms.Write(Encoding.Latin1.GetBytes(tabla.ToString()));
        return ms.ToArray();
    }

    private static string Escapar(string s) => s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");

    private static IEnumerable<string> Partir(string linea, int ancho)
    {
        if (linea.Length == 0) yield return "";
        for (var i = 0; i < linea.Length; i += ancho)
            yield return linea.Substring(i, Math.Min(ancho, linea.Length - i));
    }
}

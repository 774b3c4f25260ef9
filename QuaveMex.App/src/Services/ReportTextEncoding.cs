using System.Text;

namespace QuaveMex.App.Services;

/// <summary>
/// Report files are written as UTF-8 with a BOM, so Cyrillic text opens correctly in editors that
/// guess the encoding, and read back whatever their BOM says (UTF-8 without one).
/// </summary>
public static class ReportTextEncoding
{
    public static readonly Encoding Utf8WithBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);

    public static string ReadText(string path) => File.ReadAllText(path, Encoding.UTF8);
}

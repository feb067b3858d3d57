using System.Collections;
using QRCoder;

namespace Obdevel.Platform;

/// <summary>QR codes, encoded by QRCoder.</summary>
internal static class QRCode
{
    /// <summary>The code's square grid of modules for `payload`, true where a module is dark, without the quiet zone around it.</summary>
    public static bool[,] Modules(string payload)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        // QRCoder puts a four-module quiet zone on every side.
        const int quiet = 4;
        var count = data.ModuleMatrix.Count - 2 * quiet;
        var modules = new bool[count, count];
        for (var row = 0; row < count; row++)
        {
            BitArray line = data.ModuleMatrix[row + quiet];
            for (var column = 0; column < count; column++) modules[row, column] = line[column + quiet];
        }
        return modules;
    }
}

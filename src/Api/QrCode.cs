using QRCoder;

namespace Cashier.Api;

/// <summary>
/// The pay link drawn as a QR code, through QRCoder.
/// </summary>
public sealed class QrCode
{
    private readonly QRCodeData _data;

    private QrCode(QRCodeData data)
    {
        _data = data;
    }

    public static QrCode Encode(string text)
    {
        using var generator = new QRCodeGenerator();
        return new QrCode(generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M));
    }

    public string ToSvg()
        => new SvgQRCode(_data).GetGraphic(4);
}

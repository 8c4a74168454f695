namespace FensaZo.Shared.BL
{
    /// <summary>Raised with the raw data of a hardware scan.</summary>
    public delegate void ScanEventHandler(string data);

    /// <summary>Raised once a scan has been decoded.</summary>
    public delegate void DecodeEventHandler(object sender, DecodeEventArgs e);
}

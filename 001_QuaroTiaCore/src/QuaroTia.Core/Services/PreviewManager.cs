namespace QuaroTia.Core.Services
{
    public enum PreviewStatus
    {
        Available,
        TooLarge,
        NoDirectAccess,
        IsFolder,
        IsAudio,
        NotAvailable
    }
}

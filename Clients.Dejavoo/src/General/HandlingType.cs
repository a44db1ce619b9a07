namespace Clients.General.Enums
{
    /// <summary>
    /// Whether a failed call is logged at error level, where the error-reporting sink takes it.
    /// </summary>
    public enum HandlingType
    {
        SendToSentry,
        DontSendToSentry
    }
}

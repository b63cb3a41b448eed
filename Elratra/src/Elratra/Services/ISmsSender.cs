namespace Elratra.Services
{
    /// <summary>
    /// Registered beside IEmailSender; nothing sends text messages yet.
    /// </summary>
    public interface ISmsSender
    {
    }
}

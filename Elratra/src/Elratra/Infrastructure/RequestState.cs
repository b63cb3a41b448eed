namespace Elratra.Infrastructure
{
    /// <summary>
    /// The server request state of a JsonResultData; nothing names a state yet.
    /// </summary>
    public enum RequestState
    {
    }
}

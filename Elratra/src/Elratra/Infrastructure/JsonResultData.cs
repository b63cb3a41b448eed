namespace Elratra.Infrastructure
{
    /// <summary>
    /// Represents a base wrapper for all request data
    /// </summary>
    public class JsonResultData
    {
        /// <summary>
        /// The server request state
        /// </summary>
        public RequestState state { get; set; }

        /// <summary>
        /// Data object
        /// </summary>
        public object data { get; set; }
    }
}

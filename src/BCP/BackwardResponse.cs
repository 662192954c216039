namespace JALVINO.BCP
{
    /// <summary>
    /// A client's reply to a backward call
    /// </summary>
    public class BackwardResponse
    {
        /// <summary>
        /// The Id of the request answered
        /// </summary>
        public string ReplyId { get; set; }

        public string ClientId { get; set; }

        public string ResponseData { get; set; }
    }
}

using System;

namespace JALVINO.BCP
{
    /// <summary>
    /// A backward call to a client
    /// </summary>
    public class BackwardRequest
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();

        /// <summary>
        /// The key of the called client
        /// </summary>
        public string ClientId { get; set; }

        public DateTime BeginTime { get; set; } = DateTime.Now;

        public string RequestData { get; set; }
    }
}

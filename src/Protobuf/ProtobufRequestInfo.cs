namespace JALVINO.Server.Protobuf
{
    /// <summary>
    /// One received message
    /// </summary>
    public class ProtobufRequestInfo
    {
        public DefeatMessage.Types.Type Type { get { return Body.Type; } }

        public DefeatMessage Body { get; set; }
    }
}

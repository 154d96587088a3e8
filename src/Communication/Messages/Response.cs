/*
 * Base reply carrying a numeric status code, such as 200, and a status text.
 */
namespace Unity.Licensing.Client.Communication.Messages
{
    class Response : Message
    {
        public int ResponseCode { get; set; }
        public string ResponseStatus { get; set; }
    }
}

/*
 * An exception that carries a ready-made error Response of type ApiErrorResponse with the given
 * code and status, and the status also serves as the exception message. When a controller throws
 * it, ApiPipeHandler returns that Response unchanged.
 */
using System;
using Unity.Licensing.Client.Communication.Messages;

namespace Unity.Licensing.Client.Communication
{
    internal class ApiException : Exception
    {
        public const string MessageType = "ApiErrorResponse";

        public Response ErrorResponse { get; }

        public ApiException(int responseCode, string responseStatus)
            : base(responseStatus)
        {
            ErrorResponse = CreateResponse(responseCode, responseStatus);
        }

        public ApiException(int responseCode, string responseStatus, Exception innerException)
            : base(responseStatus, innerException)
        {
            ErrorResponse = CreateResponse(responseCode, responseStatus);
        }

        private static Response CreateResponse(int responseCode, string responseStatus)
        {
            return new Response()
            {
                MessageType = MessageType,
                ResponseCode = responseCode,
                ResponseStatus = responseStatus
            };
        }
    }
}

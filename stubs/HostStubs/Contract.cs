/*
 * Stand-in for the host service SDK's request and response types: a request names a contract, a
 * command and a payload, and a response carries an error code, a description, a payload and a type.
 */
namespace Evritra.VantageService.Utilities.Contract
{
    public enum ResponseType
    {
        RESULT,
        SuccessReply
    }

    public class Request
    {
        public string Contract { get; set; }

        public string Command { get; set; }

        public string Payload { get; set; }
    }

    public class Response
    {
        public int ErrorCode { get; set; }

        public string ErrorDesc { get; set; }

        public string Payload { get; set; }

        public ResponseType Type { get; set; }
    }
}

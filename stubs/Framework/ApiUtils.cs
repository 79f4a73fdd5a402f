// Stand-in for the GALREVAN Framework platform module (not the real one): API responses and request helpers.
using GALREVAN.Framework.ApiUtils.Responses;
using Microsoft.AspNetCore.Http;

namespace GALREVAN.Framework.ApiUtils.Responses
{
    public enum Code
    {
        Success = 200,
        BadRequest = 400,
        Unauthorized = 401,
        Forbidden = 403,
        NotFound = 404,
        ServerError = 500,
    }

    /// <summary>The platform's API answer: a code, a message and, on errors, details.</summary>
    public class Response
    {
        public Code Code { get; set; } = Code.Success;
        public string? Message { get; set; }
        public List<Dictionary<string, string>>? DataErrors { get; set; }
    }

    public class ResponseObject<T> : Response
    {
        public ResponseObject(T data, string? message = null)
        {
            Data = data;
            Message = message;
        }

        public T Data { get; set; }
    }
}

namespace GALREVAN.Framework.ApiUtils.Utils
{
    public static class ResponseUtils
    {
        public static Response CreateResponseError(Code code, string message, List<Dictionary<string, string>>? dataErrors = null) =>
            new() { Code = code, Message = message, DataErrors = dataErrors };
    }

    public static class HttpRequestExtensions
    {
        /// <summary>
        /// The application a request is for: the "ApplicationId" header, else the "applicationId"
        /// query value, else the signed-in user's application claim; null when none parses.
        /// </summary>
        public static Guid? GetApplicationId(this HttpRequest request)
        {
            string? value = request.Headers["ApplicationId"];
            if (string.IsNullOrWhiteSpace(value)) value = request.Query["applicationId"];
            if (string.IsNullOrWhiteSpace(value)) value = request.HttpContext.User?.FindFirst("appId")?.Value;
            return Guid.TryParse(value, out var id) ? id : null;
        }
    }
}

namespace GALREVAN.Framework.ApiUtils.ResponseEntities.Common
{
    /// <summary>An error body carrying one error value, as {"error": …}.</summary>
    public class ErrorResponse<T>
    {
        public ErrorResponse(T error) => Error = error;

        public T Error { get; set; }
    }
}
